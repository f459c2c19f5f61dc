/*
 * Defines the four seasons in order and internal surface kinds.
 */
namespace ValheimSeasons
{
    public enum Season { Spring, Summer, Fall, Winter }

    // Leaf surface kinds.
    internal enum SurfaceKind { Deciduous, Conifer, Bush, Grass, Bark, Moss, Rock }
}
