/*
 * A width and height pair with value equality, shown as text such as "640x480".
 */
namespace Client.Settings
{
    public class Resolution
    {
        int varWidth = -1;
        int varHeight = -1;

        public Resolution(int width, int height)
        {
            varWidth = width;
            varHeight = height;
        }

        /// <summary>
        /// This is declared without override, so it hides object.ToString; only calls made through
        /// a Resolution-typed reference use this format.
        /// </summary>
        public string ToString()
        {
            return varWidth.ToString() + "x" + varHeight.ToString();
        }

        public int Width
        {
            get { return varWidth; }
        }
        public int Height
        {
            get { return varHeight; }
        }

        public override bool Equals(object obj)
        {
            // False when obj is null or not a Resolution.
            Resolution other = obj as Resolution;
            return other != null && other.Width == Width && other.Height == Height;
        }

        public override int GetHashCode()
        {
            // With XOR, swapped sizes such as 640x480 and 480x640 get the same hash code, and
            // Equals still tells them apart.
            return varWidth ^ varHeight;
        }
    }
}
