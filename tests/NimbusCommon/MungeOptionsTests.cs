/*
 * Sets every public field of a mungeOptions by reflection, clones it, and checks each field on the
 * copy, so a field added later but left out of Clone fails the test under its own name.
 */
using System.Reflection;
using NimbusCommon;
using Xunit;

namespace Tests.NimbusCommon
{
    public class MungeOptionsTests
    {
        [Fact]
        public void CloneCopiesEveryOption()
        {
            var opt = new mungeOptions();
            FieldInfo[] fields = typeof(mungeOptions).GetFields();
            foreach (FieldInfo f in fields)
            {
                // Strings get "x", bools get true, and any other field type gets 7 converted to
                // that type. Each value differs from its type's default, so a field Clone skips
                // shows as a mismatch.
                object v = f.FieldType == typeof(string) ? "x" : f.FieldType == typeof(bool) ? (object)true : System.Convert.ChangeType(7, f.FieldType);
                f.SetValue(opt, v);
            }
            object copy = opt.Clone();
            foreach (FieldInfo f in fields)
            {
                Assert.True(Equals(f.GetValue(opt), f.GetValue(copy)), f.Name);
            }
        }
    }
}
