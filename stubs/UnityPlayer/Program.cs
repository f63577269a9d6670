// The start: a stand-in for the Unity player executable (see Player).
using System;

namespace UnityPlayer
{
    public static class Program
    {
        public static int Main(string[] args) => Player.Run(args, Console.In, Console.Out, true);
    }
}
