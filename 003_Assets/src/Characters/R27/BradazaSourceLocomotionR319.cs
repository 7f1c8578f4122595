/*
 * Maps a character id to the name of its run or walk clip, returning null for ids without an
 * entry; several ids share a clip, and Walk covers only K09 and K11.
 */
namespace Bradaza.Characters.R27
{
    public static class BradazaSourceLocomotionR319
    {
        public static string Run(string characterId)
        {
            switch (characterId)
            {
                case "K09": case "K11": return "GUGANDALFG_RUNB_86f35c48";
                case "K10": return "IUSARUMAN_RUNA_d97b9ea4";
                case "K12": return "IUSARUMAN_RUNB_e2a9610d";
                case "K15": case "K16": return "EUGLRFDL_RUNA_8ae4edf3";
                case "K18": return "RUELROND_RUNS_d89ec36b";
                case "K22": return "RULEGOLAS_RUNA_6464aecc";
                case "K23": return "EUTHRNDL_RUNA_a1d73a56";
                case "K28": case "K37": return "GUARAGORN_RUNB_a86f52fe";
                case "K30": return "GUFARAMIR_RUNA_a78de98a";
                case "K51": return "MUWCHKNG_RUNB_4a2518ba";
                default: return null;
            }
        }
        public static string Walk(string characterId)
        {
            if (characterId == "K09" || characterId == "K11") return "GUGANDALFG_WLKA_246e2c62";
            return null;
        }
    }
}
