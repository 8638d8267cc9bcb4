using System.Reflection;

namespace SelvaLin.Client.Service.Extensions
{
    /// <summary>
    /// Provides extension methods for the <see cref="Assembly"/> class.
    /// </summary>
    public class AssemblyExtension
    {
        /// <summary>
        /// Gets the current application executing assembly.
        /// </summary>
        /// <returns>An <see cref="Assembly"/>.</returns>
        public static Assembly GetAssembly()
        {
            // Returns the assembly holding this code, and JsonProfile looks up model types only in
            // it.
            return Assembly.GetExecutingAssembly();
        }
    }
}
