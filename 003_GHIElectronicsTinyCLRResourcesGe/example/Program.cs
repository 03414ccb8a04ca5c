/*
 * Prints two string resources, looked up through the Strings class's StringResources enum.
 */
using System;

namespace ResourcesExample
{
    internal static class Program
    {
        private static void Main()
        {
            Console.WriteLine(Strings.GetString(Strings.StringResources.Greeting));
            Console.WriteLine(Strings.GetString(Strings.StringResources.Farewell));
        }
    }
}
