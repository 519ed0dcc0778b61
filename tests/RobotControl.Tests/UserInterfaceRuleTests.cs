using RobotControl.Apps;
using RobotApp = RobotControl.Apps.App;
using System.Collections.Concurrent;
using System.Globalization;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface;
using RobotControl.PkgUserInterface.Apps.Elements.Events;
using RobotControl.PkgUserInterface.FooterArea;
using Xunit;
using Feature = RobotControl.PkgUserInterface.LicenseManager.LicenseData.Feature;
using LicenseType = RobotControl.PkgUserInterface.LicenseManager.LicenseData.LicenseType;
using UIHint = RobotControl.Apps.App.AppFunction.Parameter.UIHintType;

namespace RobotControl.Tests;

/// <summary>
/// The rules of the main window and its screens that load no WPF type: the variable-name filter of
/// the footer and the variables' rename tracking, the natural sort order, the app description XML,
/// the app UI events sent to the controller, the license rules and the kinematic error state of the
/// status bar.
/// </summary>
public class UserInterfaceRuleTests
{
    // Theory data holds no enum of the product assembly: such cases are silently not discovered here.
    [Theory]
    [InlineData("", false, false, false, false, true)]             // an empty name is always shown
    [InlineData("#override", false, true, true, true, false)]      // system variables
    [InlineData("#override", true, false, false, false, true)]
    [InlineData("#userframe-b", true, true, false, true, false)]   // user frames hidden apart from system variables
    [InlineData("#USERFRAME-A", true, true, true, true, true)]
    [InlineData("MB_Num_W12", true, false, true, true, false)]     // Modbus names in any case
    [InlineData("mb_pos_r1", true, true, true, false, true)]       // a Modbus variable is no user variable
    [InlineData("mb_pos_r123", true, false, true, true, true)]     // three digits: no Modbus name
    [InlineData("counter", true, true, true, false, false)]
    [InlineData("counter", false, false, false, true, true)]
    public void VariableFilter_HidesOnlyTheSwitchedOffKind(string name, bool system, bool modbus, bool userFrame, bool user, bool shown)
    {
        var filter = new VariableNameFilter
        {
            ShowSystemVariables = system, ShowModbusVariables = modbus,
            ShowUserFrameVariables = userFrame, ShowUserDefinedVariables = user,
        };
        Assert.Equal(shown, filter.CheckName(name));
    }

    [Theory]
    [InlineData("counter", true)]
    [InlineData("userframe-a", true)]
    [InlineData("mb_num_x1", true)]
    [InlineData("#override", false)]
    [InlineData("#userframe-c", false)]
    [InlineData("mb_num_r7", false)]
    public void OnlyUserVariables_AreEditable(string name, bool editable)
    {
        Assert.Equal(editable, VariableNameFilter.CheckEditable(name));
    }

    [Fact]
    public void VariableRefresh_ForgetsAPendingRename()
    {
        // as the variable controls' refresh from the robot does after binding the view model to a name
        var number = new NumberVariableControl_ViewModel { VariableName = "a" };
        number.VariableName = "b";
        number.OldName = "";
        var position = new PositionVariableControl_ViewModel { VariableName = "a" };
        position.VariableName = "b";
        position.OldName = "";
        Assert.Equal(("", ""), (number.OldName, position.OldName));
    }

    [Theory]
    [InlineData("P2", "P10", false, -1)]
    [InlineData("a10", "a010", false, -1)]          // equal value: fewer leading zeros first
    [InlineData("0", "00", false, -1)]
    [InlineData("a010", "b1", false, -1)]
    [InlineData("P99999999999999999999", "P100000000000000000000", false, -1)]  // beyond long
    [InlineData("Pos", "Pos1", false, -1)]          // a prefix first
    [InlineData("B", "a", false, -1)]               // ordinal by default ...
    [InlineData("a", "B", true, -1)]                // ... letters only with ignoreCase
    [InlineData("pos7", "POS7", true, 0)]
    [InlineData(null, "", false, -1)]
    public void NaturalOrder_ComparesNumbersByValue(string? x, string? y, bool ignoreCase, int sign)
    {
        var comparer = new AlphanumericComparer(ignoreCase);
        Assert.Equal(sign, Math.Sign(comparer.Compare(x!, y!)));
        Assert.Equal(-sign, Math.Sign(comparer.Compare(y!, x!)));
    }

    [Fact]
    public void AppDescription_IsRead()
    {
        var app = new RobotApp("gripper", """
            <APP Label="Gripper" VENDOR="ACME" version="1.2.0">
              <!-- functions a program can call -->
              <function name="grip" label="Grip part">
                <parameter name="force" label="Force" uihint="number" value="20" />
                <other name="ignored" />
                <Parameter NAME="mode" UIHint="DROPDOWN" />
              </function>
              <function label="no name" />
              <Function name="release" />
              <info name="not a function" />
            </APP>
            """);

        Assert.Equal(("Gripper", "ACME", "1.2.0"), (app.Label, app.Vendor, app.Version));
        Assert.Equal(new[] { "grip", "release" }, app.AppFunctions.Keys.OrderBy(k => k));
        var grip = app.AppFunctions["grip"];
        Assert.Equal("Grip part", grip.Label);
        Assert.Equal(new[] { ("force", "Force", "20", UIHint.Number), ("mode", "mode", "", UIHint.Dropdown) },
            grip.Parameters.Select(p => (p.Name, p.Label, p.Value, p.UIHint)));
        Assert.Equal(("release", 0), (app.AppFunctions["release"].Label, app.AppFunctions["release"].Parameters.Count));
    }

    [Theory]
    [InlineData("", "Text")]
    [InlineData("uihint=\"CheckBox\"", "Checkbox")]
    [InlineData("uihint=\"slider\"", "Text")]
    public void AppParameterEditor_DefaultsToText(string hint, string expected)
    {
        var app = new RobotApp("id", $"<app><function name=\"f\"><parameter name=\"p\" {hint}/></function></app>");
        Assert.Equal("id", app.Label);
        Assert.Equal(expected, app.AppFunctions["f"].Parameters.Single().UIHint.ToString());
    }

    [Fact]
    public void AppManager_RegistersReplacesAndRemovesApps()
    {
        var manager = AppManager.Instance;
        manager.Register("t-app", "<app label=\"First\" />");
        manager.Register("t-app", "<app label=\"Second\" />");
        Assert.Equal("Second", manager.Get("t-app").Label);

        manager.Register("t-app", "<app label=\"broken\"");       // unreadable: the registered app stays
        manager.Register("t-bad", "not xml");
        Assert.Equal("Second", manager.Get("t-app").Label);
        Assert.Null(manager.Get("t-bad"));

        manager.Unregister("t-unknown");
        manager.Unregister("t-app");
        Assert.Null(manager.Get("t-app"));
        manager.Register("t-a", "<app/>");
        manager.Register("t-b", "<app/>");
        manager.UnregisterAll();
        Assert.Empty(manager.Apps);
    }

    [Theory]
    [InlineData("not xml")]
    [InlineData("<ui />")]
    [InlineData("<ui><main><text name=\"state\" /></main></ui>")]   // no ribbon
    public void AppUICalls_WithoutUI_TouchNoWindow(string uiInit)
    {
        // Creating or changing a UI goes to the main window, which does not exist here, so any call
        // that reached it would throw.
        var app = new RobotApp("t-ui", "<app />");
        app.RegisterUI(uiInit);
        app.SetUIBoolean("b", true);
        app.SetUIComboOptions("c", new List<string> { "x" }, null);
        app.SetUINumber("n", 1.5);
        app.SetUIText("t", "text");
        app.SetUIVisible("v", false);
        app.IsSplitScreen = true;
        app.UnregisterMainUI();
        app.UnregisterRibbonAndMainUI();
        Assert.True(app.IsSplitScreen);
    }

    [Theory]
    [InlineData(false, 0, 0, false, false)]      // refused
    [InlineData(false, 3600, 0, true, false)]    // refused, even with evaluation time
    [InlineData(true, 0, 0, false, true)]        // standard
    [InlineData(true, 3600, 0, true, true)]      // demo, seconds left
    [InlineData(true, 60, -3600, true, false)]   // demo, evaluation time used up
    public void LicenseAnswer_PassesOnlyWhenValidAndNotExceeded(bool valid, int remainingSeconds, int answeredAtSeconds, bool demo, bool enabled)
    {
        var answer = new LorviRel.LicenseData
        {
            valid = valid, remainingTestDuration = remainingSeconds, lastUpdated = DateTime.Now.AddSeconds(answeredAtSeconds),
        };
        var license = new LicenseManager.LicenseData(answer, "V14-11-0");
        Assert.Equal(demo ? LicenseType.DemoLicense : LicenseType.StandardLicense, license.Type);
        Assert.Equal(enabled, license.IsFeatureEnabled(Feature.ValidNotExceeded));
        Assert.False(license.IsFeatureEnabled((Feature)1));              // a feature it does not know
    }

    [Fact]
    public void NoAnswer_MeansNoLicense()
    {
        // No robot is connected here, so the request cannot be answered.
        LicenseManager.Instance.UpdateLicense();
        var license = LicenseManager.Instance.License;
        Assert.False(license.Valid);
        Assert.False(license.IsFeatureEnabled(Feature.ValidNotExceeded));
        Assert.Equal(TimeSpan.Zero, LicenseManager.Instance.GetRemainingTestDuration());
        Assert.False(new LicenseManager.LicenseData().IsFeatureEnabled(Feature.ValidNotExceeded));
    }

    [Fact]
    public void LicensedFeatures_AreListedInOrder()
    {
        var answer = new LorviRel.LicenseData { valid = true, features = new HashSet<string> { "slam", "Apps", "modbus" } };
        Assert.Equal("Apps, modbus, slam", new LicenseManager.LicenseData(answer, null).GetFeaturesUI());
        Assert.Equal("", new LicenseManager.LicenseData(new LorviRel.LicenseData(), null).GetFeaturesUI());
    }

    [Fact]
    public void AppUIEvents_KeepTheControllerMessageOnOneLineAndInvariant()
    {
        // The body of "APP <id> UIEvent <body>" (LorviRel.OnAppUIEvent), also on a PC with decimal commas.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal("speed number 1.5", new NumberChangedEvent("speed", 1.5).ToCYVIRELString());
            Assert.EndsWith(" 0.25 0.5", new ClickEventWithCoordinate("map", 0.25, 0.5).ToCYVIRELString());
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        Assert.Equal("note text \"say &quot;hi&quot; &amp; go\\nnow \\\\ end\"",
            new TextChangedEvent("note", "say \"hi\" & go\nnow \\ end").ToCYVIRELString());
        Assert.Throws<ArgumentNullException>(() => new ClickEvent(""));
    }

    [Fact]
    public void KinematicError_IsShownAtLeastASecond_ThenCleared()
    {
        // The status tile follows KinematicStatusChanged, which the handler's own thread raises.
        // (A state other than motion-not-allowed or brake-active would also sound the PC's error
        // sound, which does not exist on this runtime.)
        var handler = new KinematicErrorHandler();
        var seen = new BlockingCollection<(KinematicState, string, bool)>();
        handler.KinematicStatusChanged += state => seen.Add((state, handler.KinematicErrorMessage, handler.HasKinematicError));
        handler.Start();
        try
        {
            Thread.Sleep(300);                  // the thread takes the state at its start as known
            var set = DateTime.Now;
            handler.SetKinematicState("Motion not allowed", KinematicState.ErrMotionNotAllowed);

            Assert.True(seen.TryTake(out var shown, 2000));
            Assert.Equal((KinematicState.ErrMotionNotAllowed, "Motion not allowed", true), shown);
            Assert.True(seen.TryTake(out var cleared, 3000));
            Assert.True(DateTime.Now - set >= TimeSpan.FromSeconds(1));
            Assert.Equal((KinematicState.Normal, "OK", false), cleared);
        }
        finally
        {
            handler.Stop();
        }
    }
}
