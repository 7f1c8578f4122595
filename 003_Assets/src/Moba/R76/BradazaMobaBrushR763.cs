using UnityEngine;
namespace Bradaza.Moba.R76 {
/// <summary>Rectangular brush area measured in the object's local XZ plane.</summary>
public sealed class BradazaMobaBrushR763 : MonoBehaviour {
    public Vector2 size=new Vector2(8,5);
    /// <summary>
    /// size is the full extent; local coordinates apply rotation and scale, and y is ignored.
    /// </summary>
    public bool Contains(Vector3 point){Vector3 p=transform.InverseTransformPoint(point);return Mathf.Abs(p.x)<=size.x*.5f&&Mathf.Abs(p.z)<=size.y*.5f;}
}
}
