/*
 * Stand-in for the campaigns program "وتساب بلس SELTAVEX" and its installer, which cannot be had
 * here. Started with "/S /currentuser" it installs itself: it copies itself into the per-user
 * folder under the program's name and exits 0, or exits 1 when that folder cannot be written and
 * 2 on other arguments. Started under the program's name it is the installed program and adds a
 * line to ran.txt beside itself.
 */
using System;
using System.IO;
using System.Reflection;

static class CampaignsStandIn
{
    static int Main(string[] args)
    {
        string self = Assembly.GetExecutingAssembly().Location;
        if (Path.GetFileName(self) == "وتساب بلس SELTAVEX.exe")
        {
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "ran.txt"), DateTime.Now.ToString("o") + Environment.NewLine);
            return 0;
        }
        if (args.Length != 2 || args[0] != "/S" || args[1] != "/currentuser") return 2;
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "whatsappplus-company");
            Directory.CreateDirectory(folder);
            File.Copy(self, Path.Combine(folder, "وتساب بلس SELTAVEX.exe"), true);
            return 0;
        }
        catch (IOException) { return 1; }
        catch (UnauthorizedAccessException) { return 1; }
    }
}
