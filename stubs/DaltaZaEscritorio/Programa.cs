// Stand-in for DaltaZa Escritorio, the desktop program that ObneTro installs and starts. It writes
// the arguments it was given into argumentos.txt in its working folder and prints them.
using System;
using System.IO;

namespace DaltaZaEscritorio
{
    static class Programa
    {
        static void Main(string[] args)
        {
            string argumentos = string.Join(" ", args);
            File.WriteAllText("argumentos.txt", argumentos);
            Console.WriteLine(argumentos);
        }
    }
}
