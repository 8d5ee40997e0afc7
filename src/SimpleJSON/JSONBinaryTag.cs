/*
 * Tags for JSON node kinds, numbered from one, so zero matches no member.
 */
namespace Synotia.JediArena.Runtime.SimpleJSON
{
    public enum JSONBinaryTag
    {
        Array      = 1,
        Class      = 2,
        Value      = 3,
        IntValue   = 4,
        DoubleValue = 5,
        BoolValue  = 6,
        FloatValue = 7,
    }
}
