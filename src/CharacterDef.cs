/*
 * Holds a fixed table of per-character settings (display name, scan subtitle, five colors, walk
 * and run speeds, scream seed and pitches, power level and height) and looks them up by
 * CharacterId. Get reads the static All array by the id's integer value, so each entry must sit at
 * the index equal to its id's number. ModelHeight is a separate lookup kept in a switch rather
 * than in the table.
 */
using UnityEngine;

namespace LethalFazbear
{
    internal class CharacterDef
    {
        public CharacterId id;
        public string name;
        public string scanSub;
        public Color body, accent, dark, iris, bowtie;
        public float walkSpeed, runSpeed;
        public int screamSeed;
        public float screamPitch, moanPitch;
        public float powerLevel;

        /// <summary>
        /// Casts the id to int and indexes All directly with no search. An id whose number is not a
        /// valid index throws IndexOutOfRangeException, and a reordered array would return the
        /// wrong character.
        /// </summary>
        public static CharacterDef Get(CharacterId id) => All[(int)id];

        /// <summary>
        /// Defaults to 1 for any instance that does not set it; every entry in All sets its own
        /// value, from 1.40 to 1.57.
        /// </summary>
        public float height = 1f;

        /// <summary>
        /// Built once when the class is first used. The entry order is what Get relies on: Freddy,
        /// Bonnie, Chica, Foxy, YellowBear, Springtrap. Readonly fixes only the array reference, so
        /// entries and their public fields can still be changed, and every caller of Get sees such
        /// changes.
        /// </summary>
        public static readonly CharacterDef[] All = new CharacterDef[]
        {
            new CharacterDef {
                // Each three-argument Color takes components from 0 to 1, with alpha left at 1.
                id = CharacterId.Freddy, name = "Freddy Fazbear",
                scanSub = "Only moves when nobody is looking.",
                body = new Color(0.36f, 0.22f, 0.11f), accent = new Color(0.62f, 0.45f, 0.27f), dark = new Color(0.04f,0.04f,0.04f),
                iris = new Color(0.25f,0.55f,1f), bowtie = new Color(0.03f,0.03f,0.03f),
                walkSpeed = 4.2f, runSpeed = 8.5f, screamSeed = 1, screamPitch = 330, moanPitch = 70, powerLevel = 2.0f, height = 1.57f
            },
            new CharacterDef {
                id = CharacterId.Bonnie, name = "Bonnie",
                scanSub = "First to leave the stage. Jumpy.",
                body = new Color(0.30f,0.30f,0.62f), accent = new Color(0.55f,0.52f,0.78f), dark = new Color(0.05f,0.05f,0.08f),
                iris = new Color(1f,0.15f,0.35f), bowtie = new Color(0.7f,0.05f,0.08f),
                walkSpeed = 3.6f, runSpeed = 6.8f, screamSeed = 2, screamPitch = 420, moanPitch = 92, powerLevel = 2.0f, height = 1.50f
            },
            new CharacterDef {
                id = CharacterId.Chica, name = "Chica",
                scanSub = "Hungry. Listen for the kitchen.",
                body = new Color(0.95f,0.76f,0.12f), accent = new Color(0.98f,0.88f,0.55f), dark = new Color(0.08f,0.06f,0.03f),
                iris = new Color(0.75f,0.25f,1f), bowtie = new Color(0.95f,0.45f,0.05f),
                walkSpeed = 3.2f, runSpeed = 6.0f, screamSeed = 3, screamPitch = 470, moanPitch = 110, powerLevel = 2.0f, height = 1.52f
            },
            new CharacterDef {
                id = CharacterId.Foxy, name = "Foxy",
                scanSub = "Keep an eye on Pirate Cove.",
                body = new Color(0.58f,0.12f,0.08f), accent = new Color(0.78f,0.55f,0.42f), dark = new Color(0.05f,0.03f,0.03f),
                iris = new Color(1f,0.85f,0.15f), bowtie = new Color(0.35f,0.2f,0.1f),
                walkSpeed = 3.8f, runSpeed = 13.5f, screamSeed = 4, screamPitch = 380, moanPitch = 85, powerLevel = 2.0f, height = 1.55f
            },
            new CharacterDef {
                id = CharacterId.YellowBear, name = "Yellow Bear",
                scanSub = "It's me.",
                body = new Color(0.78f,0.58f,0.10f), accent = new Color(0.88f,0.72f,0.30f), dark = new Color(0.02f,0.02f,0.03f),
                iris = new Color(1f,1f,1f), bowtie = new Color(0.05f,0.12f,0.25f),
                walkSpeed = 0f, runSpeed = 0f, screamSeed = 5, screamPitch = 260, moanPitch = 55, powerLevel = 1.0f, height = 1.57f
            },
            new CharacterDef {
                id = CharacterId.Springtrap, name = "Springtrap",
                scanSub = "He always comes back.",
                body = new Color(0.40f,0.42f,0.20f), accent = new Color(0.52f,0.49f,0.30f), dark = new Color(0.06f,0.05f,0.03f),
                iris = new Color(0.92f,0.92f,0.85f), bowtie = new Color(0.1f,0.09f,0.05f),
                walkSpeed = 2.6f, runSpeed = 5.8f, screamSeed = 6, screamPitch = 300, moanPitch = 62, powerLevel = 3.0f, height = 1.40f
            },
        };

        /// <summary>
        /// Returns a value independent of the height field; for example, Freddy gives 3.6 here
        /// against 1.57 in the table.
        /// </summary>
        public static float ModelHeight(CharacterId id)
        {
            switch (id)
            {
                case CharacterId.Freddy: return 3.6f;
                case CharacterId.Bonnie: return 3.8f;
                case CharacterId.Chica: return 3.5f;
                case CharacterId.Foxy: return 3.6f;
                case CharacterId.YellowBear: return 3.6f;
                // Springtrap and any id not listed above fall through to 3.5.
                default: return 3.5f;
            }
        }
    }
}
