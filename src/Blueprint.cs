namespace PrefabHammer
{
    /// <summary>
    /// A saved group of pieces: each component is a prefab name with its position and rotation
    /// relative to the lowest piece of the group.
    /// </summary>
    public class Blueprint
    {
        public string name;
        public string description;
        public BlueprintComponent[] components;
    }

    public class BlueprintComponent
    {
        public string prefabName;
        public float posX;
        public float posY;
        public float posZ;
        public float rotX;
        public float rotY;
        public float rotZ;
        public float rotW;
    }
}
