/*
 * Copies by reflection every public non-indexer property of TS that has a setter from source onto
 * destination; TD : TS guarantees those properties exist there, and reference values are shared,
 * not deep-copied.
 */
using System.Linq;

namespace ProductionApp
{
    public class CloneHelper
    {
        public static void Clone<TS, TD>(TS source, TD destination) where TD : TS
        {
            var cloneProps = from p in typeof(TS).GetProperties()
                             where p.GetIndexParameters().Any() == false  // ignore index properties
                             select p;

            foreach (var p in cloneProps.ToList())
            {
                if (p.CanWrite)
                {
                    p.SetValue(destination, p.GetValue(source));
                }
            }
        }
    }
}
