using System.Collections.Generic;
using UnityEngine;
namespace Bradaza.Enemies{public static class LungorthinRigMapR7611{public static Transform Remap(Transform value,Transform source,Transform copy){if(value==null||source==null||copy==null)return null;var path=new Stack<int>();for(var c=value;c!=source;c=c.parent){if(c==null)return null;path.Push(c.GetSiblingIndex());}while(path.Count>0){int i=path.Pop();if(i>=copy.childCount)return null;copy=copy.GetChild(i);}return copy;}}}
