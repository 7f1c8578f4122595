// The account's cloud profile as the account service keeps it (session_profile.php / profile_save.php), read and written with JsonUtility.
using System;
using System.Collections.Generic;
using Bradaza.Progression;

namespace Bradaza.Account {
[Serializable] public sealed class BradazaCloudHeroR33{ public string heroId; public int level=1; public int experience; }
[Serializable] public sealed class BradazaCloudProfileR33{ public long gold; public string lastHeroId; public string localProfileId; public List<BradazaCloudHeroR33> heroes; }
public static class BradazaCloudProfileRulesR33{
    // The local profile's rules (BradazaProfileRulesR32.IsValid) applied to the cloud fields: gold, heroes, levels, experience, lastHeroId.
    public static bool IsValid(BradazaCloudProfileR33 profile){
        // A missing hero list is invalid; an empty list is left for the local rules to judge.
        if(profile==null||profile.heroes==null)return false;
        var data=BradazaProfileDataR32.Create(false);data.gold=profile.gold;data.lastHeroId=profile.lastHeroId;
        // Null entries are passed through as null so the local rules see them instead of having
        // them skipped.
        foreach(var hero in profile.heroes)data.heroes.Add(hero==null?null:new BradazaHeroProgressR32{heroId=hero.heroId,level=hero.level,experience=hero.experience});
        return BradazaProfileRulesR32.IsValid(data,false);
    }
}
}
