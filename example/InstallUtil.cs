// Remplaçant d'InstallUtil (Windows) : crée l'installateur, lui passe les paramètres
// (target=DIR, u pour désinstaller) et appelle Install ou Uninstall.
using System;
using System.Collections;
using System.Configuration.Install;

namespace CnEleSetup;
static class InstallUtil
{
    static int Main(string[] args) {
        CnEleInstaller installer = new CnEleInstaller { Context = new InstallContext(null, args) };
        try {
            if (installer.Context.IsParameterTrue("u")) {
                installer.Uninstall(null);
            } else {
                installer.Install(new Hashtable());
            }
        } catch (Exception e) {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        return 0;
    }
}
