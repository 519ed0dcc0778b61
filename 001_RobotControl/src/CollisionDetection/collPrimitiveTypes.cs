namespace CollisionDetection
{
    public enum collPrimitiveTypes
    {
        AABB,
        OBB,
        mesh
    }
}
