/*
 * Tests drive the Program type's private Main and its public eligibility checks through
 * reflection, against Mono's file-backed registry, environment variables and thread cultures. Each
 * test first calls SetUpPc, which rebuilds the registry keys, service pack, architecture and
 * cultures. Tests of Main then run it through RunMain, which answers each message box from a
 * timer. They check the shown texts and what Main leaves under the opt-in key.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Microsoft.WindowsUpdate.PrepareForWindowsTechnicalPreview.Tests
{
  // Mono's registry in a fresh temp folder; the kernel32 stand-in is preloaded by the test command.
  public class ProgramTests
  {
    const string CurrentVersionPath = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
    const string PackagesPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\Packages\\Package_for_KB2919355~31bf3856ad364e35~{0}~~6.3.1.14";
    const string OptInPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\WindowsTechnicalPreview";
    const string Title = "Prepare this PC: ";

    static readonly Type program;

    /// <summary>
    /// Runs before any test touches Registry, so Mono picks up the random folder and a run starts
    /// from an empty registry.
    /// </summary>
    static ProgramTests()
    {
      // Mono reads this once, at the first registry access.
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
      program = Assembly.Load("Program").GetType("Microsoft.WindowsUpdate.PrepareForWindowsTechnicalPreview.Program");
    }

    // A PC: product name, service pack, architecture, culture, and the package key with its state.
    static void SetUpPc(string productName, string servicePack = "", string architecture = null, string packageArchitecture = null, object currentState = null, string culture = "en-US")
    {
      // The registry persists across tests in one run, so each setup clears it; false stops an
      // error when the tree is already gone.
      Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
      if (null != productName)
      {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CurrentVersionPath))
        {
          key.SetValue("ProductName", productName);
        }
      }

      if (null != packageArchitecture)
      {
        // A package key is made for any non-null architecture; with currentState null it has no
        // CurrentState value, which FailedCheckShowsTheError relies on.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(string.Format(PackagesPath, packageArchitecture)))
        {
          if (null != currentState)
          {
            // DWord needs an int, which is what the InlineData rows and SetUpEligiblePc pass.
            key.SetValue("CurrentState", currentState, RegistryValueKind.DWord);
          }
        }
      }

      Environment.SetEnvironmentVariable("CSDVERSION", servicePack);
      // Passing null removes the variable, so a null architecture leaves PROCESSOR_ARCHITECTURE
      // unset.
      Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", architecture);
      Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
    }

    static void SetUpEligiblePc()
    {
      SetUpPc("Windows 8.1 Pro", packageArchitecture: "x86", currentState: 112);
    }

    // Runs Main, answering each message box; returns their captions and texts.
    static List<string> RunMain(DialogResult answer)
    {
      List<string> shown = new List<string>();
      // This Windows Forms timer ticks on the thread that runs Main, through the message box's own
      // loop, so it can reach the modal form; disposal after Main returns stops further ticks.
      using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
      {
        timer.Tick += delegate
        {
          // ToList snapshots the open forms first, because setting DialogResult closes a form and
          // changes Application.OpenForms.
          foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
          {
            // The box text is read by reflection from the form's non-public msgbox_text field,
            // joined to the caption as "caption: text".
            shown.Add(form.Text + ": " + form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
            form.DialogResult = answer;
          }
        };
        timer.Start();
        program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
      }

      return shown;
    }

    static object ReadSignup()
    {
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(OptInPath))
      {
        // Null when either the opt-in key or its Signup value is missing.
        return null == key ? null : key.GetValue("Signup");
      }
    }

    static bool Call(string method)
    {
      // Only public static parameterless methods returning bool can be called this way.
      return (bool)program.GetMethod(method).Invoke(null, null);
    }

    [Fact]
    public void ConfirmedSignUpWritesTheCodeAndSaysThePcIsReady()
    {
      SetUpEligiblePc();

      // OK on the first box leads to a second box, so two texts are expected.
      List<string> shown = RunMain(DialogResult.OK);

      Assert.Equal("924EADEB-2472-490D-9203-5D0A1FD5CC73", ReadSignup());
      Assert.Equal(2, shown.Count);
      Assert.StartsWith(Title + "Get your PC ready", shown[0]);
      Assert.StartsWith(Title + "Your PC is now ready", shown[1]);
    }

    [Fact]
    public void CancelledSignUpWritesNothing()
    {
      SetUpEligiblePc();

      List<string> shown = RunMain(DialogResult.Cancel);

      // Cancel must leave not even an empty opt-in key behind.
      Assert.Null(Registry.LocalMachine.OpenSubKey(OptInPath));
      Assert.Single(shown);
      Assert.StartsWith(Title + "Get your PC ready", shown[0]);
    }

    [Fact]
    public void PreparedPcIsNotAskedAgain()
    {
      SetUpEligiblePc();
      // An empty opt-in key is enough for Main to treat the PC as done, and it writes no Signup
      // value.
      Registry.LocalMachine.CreateSubKey(OptInPath).Close();

      List<string> shown = RunMain(DialogResult.OK);

      Assert.Single(shown);
      Assert.StartsWith(Title + "This PC has already been prepared", shown[0]);
      Assert.Null(ReadSignup());
    }

    [Fact]
    public void UnsupportedPcIsRefused()
    {
      // Same eligible setup except the en-CA culture, which Main is expected to refuse.
      SetUpPc("Windows 8.1 Pro", packageArchitecture: "x86", currentState: 112, culture: "en-CA");

      List<string> shown = RunMain(DialogResult.OK);

      Assert.Single(shown);
      Assert.StartsWith(Title + "We can't prepare this PC for Windows Technical Preview.\n\nMake sure", shown[0]);
      Assert.Null(Registry.LocalMachine.OpenSubKey(OptInPath));
    }

    [Fact]
    public void FailedCheckShowsTheError()
    {
      // The package key lacks CurrentState, and the box is expected to end with the null reference
      // exception's message.
      SetUpPc("Windows 8.1 Pro", packageArchitecture: "x86");

      List<string> shown = RunMain(DialogResult.OK);

      Assert.Single(shown);
      Assert.StartsWith(Title + "We can't prepare this PC for Windows Technical Preview.\n\nHere's some info", shown[0]);
      Assert.EndsWith("error:\n\nObject reference not set to an instance of an object", shown[0]);
      Assert.Null(Registry.LocalMachine.OpenSubKey(OptInPath));
    }

    [Theory]
    [InlineData("Windows 7 Professional", "Service Pack 1", null, null, null, true)]
    [InlineData("Windows 7 Professional", "", null, null, null, false)]
    [InlineData("Windows 8.1 Pro", "", "x86", "x86", 112, true)]
    [InlineData("Windows 8.1 Pro", "", null, "x86", 1, false)]
    [InlineData("Windows 8.1 Pro", "", null, null, null, false)]
    [InlineData("Windows 8.1 Pro", "", "AMD64", "amd64", 112, true)]
    [InlineData("Windows 10 Pro", "Service Pack 1", null, null, null, false)]
    [InlineData(null, "Service Pack 1", null, null, null, false)]
    public void OsEligibilityFollowsProductServicePackAndPackage(string productName, string servicePack, string architecture, string packageArchitecture, object currentState, bool eligible)
    {
      SetUpPc(productName, servicePack, architecture, packageArchitecture, currentState);

      // The rows show Windows 7 passing only with "Service Pack 1", and Windows 8.1 passing only
      // with a package CurrentState of 112; AMD64 matches the amd64 package key.
      Assert.Equal(eligible, Call("DetermineOSEligibility"));
    }

    [Theory]
    [InlineData("en-US", "de-AT", true)]
    [InlineData("de-AT", "en-US", false)]
    public void LanguageEligibilityFollowsTheDisplayLanguageNotTheFormat(string displayCulture, string formatCulture, bool eligible)
    {
      SetUpPc(null, culture: displayCulture);
      // SetUpPc set both cultures to the display culture; only CurrentCulture is then changed, so
      // CurrentUICulture alone carries the display language.
      Thread.CurrentThread.CurrentCulture = new CultureInfo(formatCulture);

      Assert.Equal(eligible, Call("DetermineLanguageEligibility"));
    }
  }
}
