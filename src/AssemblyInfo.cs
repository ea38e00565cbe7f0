using MelonLoader;

// MelonLoader finds the mod through these: the type to create, and the game it runs in.
[assembly: MelonInfo(typeof(Ralnoza.RalnozaMod), "Ralnoza", "1.0.0", "Ralnoza")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]
