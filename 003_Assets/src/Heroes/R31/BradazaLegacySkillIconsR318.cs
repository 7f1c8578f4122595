/*
 * Supplies fallback ability icons for the hero with id Dorn. CaptureFromScene copies sprites from
 * the HUD's Ability_1 to Ability_5 icon images into a static cache. Resolve uses an assigned
 * sprite first, then that cache, then a Resources catalog that is loaded once. ResetCache clears
 * the cache, the catalog and both flags at subsystem registration.
 */
using Bradaza.Core;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.Heroes.R31
{
    public static class BradazaLegacySkillIconsR318
    {
        static readonly Sprite[] dwarfIcons=new Sprite[5];
        static BradazaLegacyIconCatalogR318 catalog;
        static bool captured,catalogLoaded;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetCache()
        {
            System.Array.Clear(dwarfIcons,0,dwarfIcons.Length);
            catalog=null;
            captured=catalogLoaded=false;
        }

        public static void CaptureFromScene(HeroRosterController roster)
        {
            // Skips once capture has succeeded or when the roster's current hero is not Dorn; a
            // null roster or null current hero still lets the capture run.
            if(captured||(roster!=null&&roster.CurrentHero!=null&&!string.Equals(roster.CurrentHero.HeroId,"Dorn",System.StringComparison.Ordinal)))
                return;

            foreach(var hud in Object.FindObjectsByType<PrototypeHud>(FindObjectsInactive.Include))
            foreach(var child in hud.GetComponentsInChildren<Transform>(true))
            for(int i=0;i<dwarfIcons.Length;i++)
            {
                // Only empty slots are filled, so across several HUDs the first sprite found for
                // each slot is kept.
                if(dwarfIcons[i]||child.name!="Ability_"+(i+1))
                    continue;
                var icon=child.Find("Icon");
                var image=icon!=null?icon.GetComponent<Image>():null;
                if(image!=null&&image.sprite!=null)
                    dwarfIcons[i]=image.sprite;
            }

            // captured is set only if at least one slot was filled, so a call that finds nothing
            // leaves later calls free to retry.
            foreach(var icon in dwarfIcons)
            if(icon!=null)
            {
                captured=true;
                break;
            }
        }

        public static Sprite Resolve(string heroId,int slot,Sprite assigned)
        {
            if(assigned!=null)
                return assigned;
            if(!string.Equals(heroId,"Dorn",System.StringComparison.Ordinal)||slot<0||slot>=dwarfIcons.Length)
                return null;
            if(dwarfIcons[slot])
                return dwarfIcons[slot];
            // The flag ensures the load is attempted only once, even when it returns null.
            if(!catalogLoaded)
            {
                catalogLoaded=true;
                catalog=Resources.Load<BradazaLegacyIconCatalogR318>("BradazaHeroesR31/LegacySkillIcons");
            }
            // The slot is checked against the catalog's own array length, because the asset's
            // array can differ from five.
            return catalog!=null&&catalog.dwarfIcons!=null&&slot<catalog.dwarfIcons.Length?catalog.dwarfIcons[slot]:null;
        }
    }
}
