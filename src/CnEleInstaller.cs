using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
 
namespace CnEleSetup;
/// <summary>
/// Définit le programme d'installation
/// </summary>
[System.ComponentModel.RunInstaller(true)]
public class CnEleInstaller : System.Configuration.Install.Installer
{
    // Désigne la classe des exceptions de l'installateur
    class CADnormSetupException : Exception { public CADnormSetupException(string msg) : base(msg) { } }
    /// <summary>
    /// Constructeur sans paramètres
    /// </summary>
    public CnEleInstaller() {
        InitializeComponent();
    }
    /// <summary>
    /// Code l'installation
    /// </summary>
    /// <param name="stateSaver"> Dictionnaire permettant de sauvegarder un état</param>
    public override void Install(IDictionary stateSaver) {
        // Appel du comportement par défaut
        base.Install(stateSaver);   
        // Throwing from Install aborts the installation after base.Install has already run.
        Process[] processFound = Process.GetProcessesByName("ACAD");    
        if((processFound != null) && processFound.Length>0){
            // AutoCAD est en cours d'exécution donc on jette une exception
            throw new CADnormSetupException("Fermez AutoCAD avant de relancer l'installation");
        }
        // Se positionner dans la "base de registre" pour renseigner les variables d'environnements
        RegistryKey hklm = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders");
        // Accès au fichier de licence
        string licenseFilename = string.Format("{0}\\CADnorm\\License.xml", hklm.GetValue("Common AppData"));
        if(!File.Exists(licenseFilename)) {
            throw new CADnormSetupException("Activez le produit avant de relancer l'installation");
        }
        // Contrôle de la licence (Arrêt de l'installation si la licence choisie pour le produit n'est pas activée)
        XElement? xeLicence = XElement.Load(licenseFilename)?.Element("Ele")?.Element("Codes");
        string? actCode = xeLicence?.Attribute("Activation")?.Value;
        string? reqCode = xeLicence?.Attribute("Request")?.Value;
        if(!Control(reqCode, actCode)) {
            throw new CADnormSetupException("Activez le produit avant de relancer l'installation");
        }
        // Réglage des bundle source
        string bundlePath = Path.Combine(Context.Parameters["target"], "CADnorm_ELE.bundle\\Contents");
        // The bundle path is quoted so that spaces survive as a single argument.
        ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(bundlePath, "Cn_Ele_LayerSettings.exe"), $"\"{bundlePath}\"");
        using Process exeProcess = new Process { StartInfo = startInfo };
        exeProcess.Start();
        exeProcess.WaitForExit();
        }
    /// <summary>
    /// Code la désinstallation
    /// </summary>
    /// <param name="savedState">Dictionnaire permettant de soustraire un état</param>
    public override void Uninstall(IDictionary savedState) {
        // Appel du comportement par défaut
        base.Uninstall(savedState);
        Process[] processFound = Process.GetProcessesByName("ACAD");    
        if((processFound != null) && processFound.Length>0){
            // AutoCAD est en cours d'exécution donc on jette une exception
            throw new CADnormSetupException("Fermez AutoCAD avant de relancer l'installation");
        }
    }
    // Contrôle de la licence prenant les codes arguments
    bool Control(string? reqCode, string? actCode) {
        if (!IsValidCode(reqCode)) {
            return false;
        }
        string? disk = GetSerial();
        if (!IsValidCode(disk)) {
            return false;
        }
        // The salt, disk serial and request code are hashed in this order. Changing the order or
        // the salt would invalidate every issued activation code.
        string validate = GetHash($"LICENSE_SALT_PLACEHOLDER{disk}{reqCode}");
        return actCode == validate;
    }
    // Lecture du numéro de série du disque de démarrage
    static string GetSerial() {
        string result = string.Empty;
        // The first character of the system directory is the boot drive letter. It is matched
        // against logical disk names such as "C:".
        string bootDiskLetter = Environment.SystemDirectory.Substring(0, 1);
        ManagementObjectSearcher search = new("SELECT * FROM Win32_DiskDrive");
        foreach (ManagementObject diskInfo in search.Get()) {
            foreach (ManagementObject driveLetter in diskInfo.GetRelated("Win32_DiskPartition")) {
                foreach (ManagementObject volumeSerialNumber in driveLetter.GetRelated("Win32_LogicalDisk")) {
                    if (volumeSerialNumber["Name"].ToString() == bootDiskLetter + ":") {
                        foreach (char c in volumeSerialNumber["VolumeSerialNumber"].ToString()!.ToCharArray()) {
                            // Each character's code is multiplied by 12 and written in hex with no
                            // padding, so pieces vary in length: '1' (49) gives 588, which is
                            // "24C".
                            result += string.Format("{0:X}", c*12);
                        }
                        // Padding with '0' or cutting to 16 characters gives the
                        // exactly-16-hex-digit form that IsValidCode requires.
                        int length = result.Length;
                        if (length < 16) {
                            for (int i = 0; i < 16 - length; ++i) {
                                result += "0";
                            }
                        } else {
                            result = result.Substring(0, 16);
                        }
                        return result;
                    }
                }
            }
        }
        // This fixed 16-digit value is returned when no logical disk matches the boot drive, so
        // the check still runs.
        return "84D197B9469B91AA";
    }
    static bool IsValidCode(string? s) {
        // The code must be exactly 16 hex digits. A null value from a missing element or attribute
        // fails here.
        return s is not null && s.Length == 16 && long.TryParse(s, NumberStyles.HexNumber, null, out _);
    }
    static string GetHash(string input) {
        using (SHA256 sha256Hash = SHA256.Create()) {
            byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++) {
                builder.Append(bytes[i].ToString("X2"));
            }
            // Only the first 16 uppercase hex characters (8 bytes) are kept, which matches the
            // format of the stored activation code. The comparison is case-sensitive.
            return builder.ToString().Substring(0, 16);
        }
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private System.ComponentModel.IContainer components;

    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
    }

}
