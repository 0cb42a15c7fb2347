/*
 * Exercises the launcher's licence gate and activation dialog from xunit. Each WinForms test body
 * runs on its own STA thread through OnSta, and private controls are reached by reflection. The
 * Main test drives the dialog from Application.Idle: it reads the request code and then closes the
 * form. RunNodeTests writes a throwaway Node script to check how RunNode parses key=value output
 * and what it reports when no result is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The licence gate and the activation dialog, against the stand-ins that the build copies into
/// this output folder. WinForms tests stay in this one class, so xunit runs them one at a time.
/// </summary>
public class ActivationTests {
    /// <summary>
    /// WinForms needs a single-threaded apartment, so the body runs on a new STA thread. Its
    /// exception is caught there and rethrown after Join, so xunit sees the failure.
    /// </summary>
    static void OnSta(Action body) {
        Exception error = null;
        Thread t = new Thread(() => { try { body(); } catch (Exception e) { error = e; } });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        if (error != null) throw new Exception(error.Message, error);
    }

    /// <summary>
    /// GetField returns null for an unknown name, so a renamed private field fails here with a
    /// NullReferenceException.
    /// </summary>
    static T Field<T>(ActivationForm f, string name) {
        return (T)typeof(ActivationForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    static TextBox RequestBox(Form f) {
        // Takes the first read-only TextBox among the top-level controls. It returns null when
        // there is none, and the caller's .Text access then fails.
        foreach (Control c in f.Controls) if (c is TextBox && ((TextBox)c).ReadOnly) return (TextBox)c;
        return null;
    }

    [Fact]
    public void ClosingTheDialogEndsMainWith4() {
        int code = -1;
        string request = null;
        OnSta(() => {
            EventHandler idle = (s, e) => {
                // Idle fires many times. The request guard reads and closes the dialog only once,
                // and the count check skips ticks before any form is open.
                if (request != null || Application.OpenForms.Count == 0) return;
                Form f = Application.OpenForms[0];
                request = RequestBox(f).Text;
                f.Close();
            };
            Application.Idle += idle;
            try {
                // --doctor is forwarded to launch.js: should the gate let it through, Main ends
                // with the doctor's 0 instead of serving.
                MethodInfo main = typeof(Launcher).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                // Main is private and static, so it is called by reflection, with the string array
                // wrapped as its single argument.
                code = (int)main.Invoke(null, new object[] { new string[] { "--doctor" } });
            } finally { Application.Idle -= idle; }
        });
        // 4 is the exit code expected when the dialog is closed without activating.
        Assert.Equal(4, code);
        // Four groups of four uppercase hex digits joined by hyphens, e.g. ABCD-EF01-2345-6789.
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", request);
    }

    [Fact]
    public void VerifyButtonRejectsEmptyAndRefusedCodes() {
        OnSta(() => {
            using (ActivationForm f = new ActivationForm("ABCD-EF01-2345-6789", "尚未激活", "inactive")) {
                f.Show();
                Button verify = (Button)f.AcceptButton;
                Label state = Field<Label>(f, "stateLabel");
                // With the code box still empty, a click must only ask for a code to be pasted.
                verify.PerformClick();
                Assert.Equal("请先粘贴激活码。", state.Text);

                // A three-group code is refused, so the dialog must stay open and its result must
                // not be OK.
                Field<TextBox>(f, "codeBox").Text = "1234-5678-90AB";
                verify.PerformClick();
                Assert.StartsWith("✘ 激活码无效", state.Text);
                Assert.NotEqual(DialogResult.OK, f.DialogResult);
                Assert.True(f.Visible);
            }
        });
    }

    [Fact]
    public void EmptyRequestCodeShowsTroubleshooting() {
        OnSta(() => {
            // An empty request code in the error state shows a placeholder, and the state label
            // points at runtime\node.exe.
            using (ActivationForm f = new ActivationForm("", "", "error")) {
                Assert.Equal("（未能生成申请码）", RequestBox(f).Text);
                string state = Field<Label>(f, "stateLabel").Text;
                Assert.StartsWith("原因：授权模块没有返回结果", state);
                Assert.Contains("runtime\\node.exe", state);
            }
        });
    }
}

public class RunNodeTests {
    [Fact]
    public void ParsesKeyValueLinesAndReportsMissingStatus() {
        string script = Path.Combine(Path.GetTempPath(), "runnode-" + Guid.NewGuid().ToString("N") + ".js");
        // With the write argument, the script writes four lines to the path after --out. "no
        // equals" and "=lead" must be dropped, and "message=a=b" splits only at the first '=',
        // which leaves 2 entries. Any other argument exits with 7 and writes nothing.
        File.WriteAllText(script,
            "const out = process.argv[process.argv.indexOf('--out') + 1];\n" +
            "if (process.argv[2] === 'write') require('fs').writeFileSync(out, 'status=ok\\nmessage=a=b\\nno equals\\n=lead\\n');\n" +
            "else process.exit(7);\n");

        Dictionary<string, string> d = Launcher.RunNode("\"" + script + "\" write");
        Assert.Equal(2, d.Count);
        Assert.Equal("ok", d["status"]);
        Assert.Equal("a=b", d["message"]);

        // With no output file, RunNode still returns status=error and a message that carries the
        // exit code 7.
        d = Launcher.RunNode("\"" + script + "\" none");
        Assert.Equal("error", d["status"]);
        Assert.Contains("退出码 7", d["message"]);
    }
}
