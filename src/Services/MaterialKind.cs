namespace RokAccountNotes.Services;

public enum MaterialKind { Leather, IronOre, AnimalBone, Ebony }

public enum MaterialQuality { Gray, Green, Blue, Purple, Gold }
