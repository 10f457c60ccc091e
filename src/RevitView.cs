/*
 * Camera view settings: perspective flag as an int, three distances, field of view and a
 * float-array transform.
 */
namespace RevitConverter
{
    class RevitView
    {
        public string name;
        public int isPespective;
        public float targetDist;
        public float nearDist;
        public float farDist;
        public float fov;
        public float[] transform;
    }
}
