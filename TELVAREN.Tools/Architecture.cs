/*
 * An enumeration with two architecture values, x32 and x64, numbered zero and one.
 */
namespace TELVAREN.Tools
{
    public enum Architecture
    {
        x32,
        x64,
    }
}
