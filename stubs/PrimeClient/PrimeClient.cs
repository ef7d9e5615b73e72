// Stand-in for the portal's client program PrimeClient.exe that WelraTor starts after a login:
// it appends one line, its own file name (PrimeClient.exe or PrimeClient32.exe) and then the arguments that it was
// given, to PrimeClient.log in its own folder, and exits.
using System;
using System.IO;
using System.Linq;

static class PrimeClient
{
    static void Main(string[] args)
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrimeClient.log"),
            Path.GetFileName(typeof(PrimeClient).Assembly.Location) + " " + string.Join(" ", args.Select(a => "\"" + a + "\"")) + Environment.NewLine);
    }
}
