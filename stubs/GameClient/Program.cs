/*
 * Stand-in for the game clients (otclient_dx_x64.exe, otclient_gl_x64.exe, otclient_gl_x64_wine.exe)
 * that the launcher starts. The build copies it under those three names; each start appends one line
 * with the name it was started as, its arguments and its working directory to client-starts.log in
 * the working directory, then exits.
 */
using System;
using System.IO;
using System.Reflection;

static class Program
{
    static int Main(string[] args)
    {
        string name = Path.GetFileName(Assembly.GetEntryAssembly().Location);
        File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "client-starts.log"),
            name + " | " + string.Join(" ", args) + " | " + Environment.CurrentDirectory + Environment.NewLine);
        return 0;
    }
}
