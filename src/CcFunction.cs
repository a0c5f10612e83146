/*
 * Plain record for one mappable CC function, its default CC and kind.
 */
namespace MidiControl
{
    public class CcFunction
    {
        public string Key, Name, Group;
        public int DefaultCC;
        public CcKind Kind;
    }
}
