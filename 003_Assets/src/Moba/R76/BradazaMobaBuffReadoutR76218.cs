/*
 * Builds display strings for attack with an optional timed damage multiplier. Calculate turns NaN,
 * infinite or negative inputs into defaults, forces multiplier 1 when no time remains or it is
 * below 1, and clamps attack at zero; Value derives Active and the Turkish text from those fields.
 */
using System;
using System.Globalization;
namespace Bradaza.Moba.R76{
/// <summary>Formats the attack value and an active damage buff for display.</summary>
public static class BradazaMobaBuffReadoutR76218{
 public struct Value{public float Base,Effective,Extra,Multiplier,Seconds;
  /// <summary>
  /// The 1.0001 margin keeps float noise around 1 from showing a buff.
  /// </summary>
  public bool Active=>Seconds>0&&Multiplier>1.0001f;
  public string Attack=>"ATK "+Effective.ToString("0.#",CultureInfo.CurrentCulture)+(Active?" ↑":"");
  public string Tooltip=>Active
   ?"Alev Mührü · %"+((Multiplier-1)*100).ToString("0",CultureInfo.CurrentCulture)+" hasar\nTemel saldırı: "+Base.ToString("0.#",CultureInfo.CurrentCulture)+"\nLugorid bonusu: +"+Extra.ToString("0.#",CultureInfo.CurrentCulture)+"\nBonuslu saldırı: "+Effective.ToString("0.#",CultureInfo.CurrentCulture)+"\nKalan: "+Math.Ceiling(Seconds)+" sn\nYetenek hasarına da uygulanır. Hedefin zırhı gerçek hasarı değiştirir."
   :"Saldırı (ATK)\nDüz vuruşun saldırı değeri. Hedefin zırhı ve etkileri alınan hasarı değiştirir.";}
 public static Value Calculate(float attack,float multiplier,float seconds){
  if(float.IsNaN(attack)||float.IsInfinity(attack))attack=0;if(float.IsNaN(seconds)||float.IsInfinity(seconds)||seconds<0)seconds=0;
  if(seconds<=0||float.IsNaN(multiplier)||float.IsInfinity(multiplier)||multiplier<1)multiplier=1;
  // Example: attack 80, multiplier 1.25, 3.2 seconds gives Effective 100 and Extra 20, shown as
  // %25 and 4 sn.
  float b=Math.Max(0,attack);return new Value{Base=b,Effective=b*multiplier,Extra=b*(multiplier-1),Multiplier=multiplier,Seconds=seconds};
 }
}
}
