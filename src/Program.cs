/*
 * Decides whether this Windows PC can opt in to Windows Technical Preview builds and, if the user
 * confirms, writes an opt-in value to the machine registry. Main first runs the OS check and then
 * the UI-language check, each returning a bool. The OS check reads the product name from the
 * registry. For Windows 7 it asks GetVersionEx for the service-pack string. For Windows 8.1 it
 * reads the CurrentState of a servicing package. Registry keys are closed in finally blocks, and
 * any exception ends in a message box.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Microsoft.WindowsUpdate.PrepareForWindowsTechnicalPreview
{
  static class Program
  {
    /// <summary>
    /// Fills the struct passed by reference; the caller has to set OSVersionInfoSize before
    /// calling, as GetServicePack does.
    /// </summary>
    [DllImport("kernel32.Dll", EntryPoint = "GetVersionEx")]
    public static extern short GetVersionEx(ref OSVERSIONINFO o);

    /// <summary>
    /// Field order and types mirror the native version struct, so reordering or retyping them
    /// breaks marshaling.
    /// </summary>
    public struct OSVERSIONINFO
    {
      public Int32 OSVersionInfoSize;
      public Int32 MajorVersion;
      public Int32 MinorVersion;
      public Int32 BuildNumber;
      public Int32 PlatformId;

      /// <summary>
      /// Marshaled as an inline 128-character buffer, so Marshal.SizeOf counts this buffer in the
      /// struct size.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
      public string CSDVersion;
    }

    /// <summary>
    /// Returns true only for a product name containing "Windows 7" that reports a service-pack
    /// string, or one containing "Windows 8.1" whose servicing package has CurrentState "112". Any
    /// other product name, or a missing key, gives false.
    /// </summary>
    public static bool DetermineOSEligibility()
    {
      RegistryKey registryKey = null;

      try
      {
        registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");

        if (null == registryKey)
        {
          return false;
        }

        // Any exception thrown here, or elsewhere in this method, is left for Main's catch to
        // report.
        string productName = registryKey.GetValue("ProductName").ToString();

        if (null == productName || !(productName.Contains("Windows 8.1") || productName.Contains("Windows 7")))
        {
          return false;
        }

        // The "Windows 7" test runs before the "Windows 8.1" test, so a name containing both is
        // treated as Windows 7.
        if (productName.Contains("Windows 7"))
        {
          return GetServicePack();
        }

        if (productName.Contains("Windows 8.1"))
        {
          RegistryKey packageKey = null;

          try
          {
            // A missing or empty variable, or "x86", selects the x86 package name; any other
            // value, for example "AMD64", selects the amd64 name.
            string environmentArchitecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            string packagePath;

            if (string.IsNullOrEmpty(environmentArchitecture) || "x86" == environmentArchitecture)
            {
              packagePath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\Packages\\Package_for_KB2919355~31bf3856ad364e35~x86~~6.3.1.14";
            }
            else
            {
              packagePath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\Packages\\Package_for_KB2919355~31bf3856ad364e35~amd64~~6.3.1.14";
            }

            packageKey = Registry.LocalMachine.OpenSubKey(packagePath);
            if (null == packageKey)
            {
              return false;
            }

            // The registry value is turned into text before comparing, so a stored number 112 and
            // a stored string "112" both match.
            return "112" == packageKey.GetValue("CurrentState").ToString();
          }
          finally
          {
            // This runs before the outer finally, so the package key is closed before the
            // CurrentVersion key on every return path.
            if (null != packageKey)
            {
              packageKey.Close();
            }
          }

        }

        return false;
      }
      finally
      {
        if (null != registryKey)
        {
          registryKey.Close();
        }
      }
    }

    public static bool DetermineLanguageEligibility()
    {
      // Entries are lowercase because the culture name is lowercased before lookup. For example,
      // "de-DE" becomes "de-de" and matches, while "de-AT" matches no entry.
      string[] supportedLanguages = { "en-us", "zh-cn", "pt-br", "en-gb", "ja-jp", "ru-ru", "de-de", "fr-fr", "ko-kr", "it-it", "es-es", "zh-tw", "sv-se", "fi-fi", "tr-tr", "ar-sa", "nl-nl", "cs-cz", "pl-pl", "th-th" };

      // The match uses the UI (display language) culture, lowercased so that
      // "en-US" compares equal to "en-us". Culture names with a script or other suffix never
      // match.
      string currentThreadUICulture = CultureInfo.CurrentUICulture.ToString().ToLower();

      // Check to see if the current culture is one of the supported languages:
      if (supportedLanguages.Contains(currentThreadUICulture)) {
        return true;
      }
      else {
        return false;
      }
    }

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
      // Strings for dialogs, etc:
      string registryBuildOptInPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\WindowsTechnicalPreview";
      // The name and data of the string value written under the opt-in key.
      string strWTPOptInValueName = "Signup";
      string strWTPOptInCodeValue = "924EADEB-2472-490D-9203-5D0A1FD5CC73";
      string strDialogTitleAllLanguages = "Prepare this PC";
      string strOSLanguageDeterminationFailedMessageAllLanguages = "We can't prepare this PC for Windows Technical Preview.\n\nMake sure it's using either Windows 7 SP1 or Windows 8.1 Update and a language supported in Windows Technical Preview.";
      string strPCPreviouslyReadyMessageAllLanguages = "This PC has already been prepared for Windows Technical Preview.\n\nWindows Update will let you know when the latest preview build is ready to install on this PC in early 2015.";
      string strConfirmOptInQueryAllLanguages = "Get your PC ready for the latest Windows Technical Preview build from Windows Update.";
      string strRegistryKeyWriteSucceededAllLanguages = "Your PC is now ready for Windows Technical Preview.\n\nWindows Update will let you know when the latest preview build is ready to install on this PC in early 2015.";
      string strCaughtExceptionMessageAllLanguages = "We can't prepare this PC for Windows Technical Preview.\n\nHere's some info regarding the error:\n\n";

      RegistryKey existingOptInKey = null;
      RegistryKey optInKey = null;
      try
      {
        // Only continue execution if the OS and language are supported:
        if (DetermineOSEligibility() && DetermineLanguageEligibility())
        {
          // First of all, check to see if the OptIn registry key already exists since
          // that means this install has already been previously prepared:
          existingOptInKey = Registry.LocalMachine.OpenSubKey(registryBuildOptInPath, true);

          // The key only has to exist; its values are not read.
          if (null != existingOptInKey)
          {
            MessageBox.Show(strPCPreviouslyReadyMessageAllLanguages, strDialogTitleAllLanguages, MessageBoxButtons.OK);
          }
          else
          {
            // Confirm opt-in
            DialogResult dialogResult = MessageBox.Show(strConfirmOptInQueryAllLanguages, strDialogTitleAllLanguages, MessageBoxButtons.OKCancel);

            // Cancel, or closing the dialog, leaves the registry unchanged and shows no further
            // message.
            if (dialogResult == DialogResult.OK)
            {
              // Create a new Key (and all parent keys):
              optInKey = Registry.LocalMachine.CreateSubKey(registryBuildOptInPath);

              // Write the opt-in code (as a string):
              optInKey.SetValue(strWTPOptInValueName, strWTPOptInCodeValue);

              MessageBox.Show(strRegistryKeyWriteSucceededAllLanguages, strDialogTitleAllLanguages, MessageBoxButtons.OK);
            }
          }
        }
        else
        {
          MessageBox.Show(strOSLanguageDeterminationFailedMessageAllLanguages, strDialogTitleAllLanguages, MessageBoxButtons.OK);
        }

      }
      catch (Exception e)
      {
        // The exception message is appended after the fixed error text, for example when registry
        // access fails.
        MessageBox.Show(strCaughtExceptionMessageAllLanguages + e.Message, strDialogTitleAllLanguages, MessageBoxButtons.OK);
      }
      finally
      {
        // Both keys are checked separately because at most one of them is usually opened on a
        // given run.
        if (null != existingOptInKey)
        {
          existingOptInKey.Close();
        }

        if (null != optInKey)
        {
          optInKey.Close();
        }
      }
    }

    public static bool GetServicePack()
    {
      OSVERSIONINFO osvi = new OSVERSIONINFO();

      // The size comes from the managed layout, including the 128-character buffer, so the native
      // call sees a matching struct size.
      osvi.OSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFO));
      GetVersionEx(ref osvi);

      // Only an empty string counts as no service pack; any non-empty text, such as a service-pack
      // name, returns true.
      if (string.Empty == osvi.CSDVersion)
      {
        return false;
      }

      return true;
    }
  }

}
