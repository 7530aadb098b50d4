// Stand-in for S1API, the custom-NPC library: only its NPC wrapper list, which the mod reads by reflection.
#if IL2CPP
using GameNPC = Il2CppScheduleOne.NPCs.NPC;
#else
using GameNPC = ScheduleOne.NPCs.NPC;
#endif

namespace S1API.Entities
{
    public class NPC
    {
        public static readonly List<NPC> All = new();

        public GameNPC? S1NPC;
        public bool IsCustomNPC;
    }
}
