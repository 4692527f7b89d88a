using System;
using Lib;

namespace App
{
    internal static class Program
    {
        private static void Main()
        {
            Console.WriteLine(new Calc().Add(1, 2));
#if DEBUG
            int debugOnly = 1;
#endif
            return;
            Console.WriteLine("unreachable");
        }
    }
}
