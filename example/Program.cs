using System;
using System.Reflection;

namespace ManagedAPINS.Example
{
    /// <summary>
    /// The native client's part: hands in the log and icon callbacks, then calls the ManagedAPI
    /// method named on each input line with the rest of the line as its argument.
    /// </summary>
    class Program
    {
        [STAThread]
        static void Main()
        {
            ManagedAPI.logCallback = (level, msg) => Console.Error.WriteLine(level + " " + msg);
            ManagedAPI.iconStateCallback = (state, msg, b) => Console.Error.WriteLine("icon " + state + " " + msg);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                string[] parts = line.Split(new[] { ' ' }, 2);
                try
                {
                    MethodInfo method = typeof(ManagedAPI).GetMethod(parts[0], BindingFlags.Public | BindingFlags.Static);
                    if (method == null)
                    {
                        throw new MissingMethodException("ManagedAPI", parts[0]);
                    }
                    object[] args = parts.Length > 1 ? new object[] { parts[1] } : new object[0];
                    Console.WriteLine(method.Invoke(null, args));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + (ex.InnerException ?? ex).Message);
                }
            }
        }
    }
}
