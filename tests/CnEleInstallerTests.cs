using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace CnEleSetup;
// Une seule classe : les cas s'exécutent l'un après l'autre
public class CnEleInstallerTests
{
    const string Closed = "Fermez AutoCAD avant de relancer l'installation";
    const string Activate = "Activez le produit avant de relancer l'installation";
    readonly string appData = NewFolder();

    // Registre de Mono dans un dossier temporaire, avant tout accès au registre
    static CnEleInstallerTests() {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
    }
    public CnEleInstallerTests() {
        Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders").SetValue("Common AppData", appData);
    }
    static string NewFolder() {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }
    static CnEleInstaller NewInstaller() {
        return new CnEleInstaller { Context = new InstallContext(null, new[] { "target=" + NewFolder() }) };
    }

    [Fact]
    public void RefusesWhileAcadRuns() {
        string acad = Path.Combine(NewFolder(), "ACAD");
        File.Copy("/bin/sleep", acad);
        using Process process = Process.Start(acad, "30");
        try {
            Assert.Equal(Closed, Assert.ThrowsAny<Exception>(() => NewInstaller().Install(new Hashtable())).Message);
            Assert.Equal(Closed, Assert.ThrowsAny<Exception>(() => NewInstaller().Uninstall(null!)).Message);
        } finally {
            process.Kill();
            process.WaitForExit();
        }
    }

    [Fact]
    public void InstallRefusesWithoutLicenseFile() {
        Assert.Equal(Activate, Assert.ThrowsAny<Exception>(() => NewInstaller().Install(new Hashtable())).Message);
    }

    [Fact]
    public void InstallRefusesInvalidRequestCode() {
        // Sous Mono, File.Exists lit le nom avec « \ » et XElement.Load le chemin avec « / »
        string xml = "<License><Ele><Codes Request=\"XYZ\" Activation=\"0000000000000000\" /></Ele></License>";
        File.WriteAllText(appData + "\\CADnorm\\License.xml", xml);
        File.WriteAllText(Directory.CreateDirectory(Path.Combine(appData, "CADnorm")).FullName + "/License.xml", xml);
        Assert.Equal(Activate, Assert.ThrowsAny<Exception>(() => NewInstaller().Install(new Hashtable())).Message);
    }

    [Fact]
    public void UninstallCompletesWhenAcadIsClosed() {
        NewInstaller().Uninstall(null!);
    }
}
