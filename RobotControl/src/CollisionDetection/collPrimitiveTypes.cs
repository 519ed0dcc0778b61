/*
 * Enumerates the collision primitive kinds: AABB, OBB and mesh.
 */
namespace CollisionDetection
{
    public enum CollPrimitiveTypes
    {
        AABB,
        OBB,
        mesh
    }
}
