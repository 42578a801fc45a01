/*
 * Holds a width and height pair; the parameterless constructor leaves both at zero.
 */
namespace TELVAREN.Tools
{
    public class ESize
    {
        public ESize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public ESize()
        {
        }

        public double Width { get; set; }

        public double Height { get; set; }
    }
}
