using System.Reflection;
using System.Windows.Forms;
using WindowsFormsApplication1;
using Xunit;

namespace KMSClientFrom.Tests
{
    public class WindowTest
    {
        [Fact]
        public void MinimizeHidesToTrayAndTrayClickShowsAgain()
        {
            using (var form = new Form1())
            {
                form.Show();
                // Lets the queued show messages run before the form's state is read.
                Application.DoEvents();
                // These are private fields, so renaming them breaks this test at run time, not at
                // compile time.
                var button = (Button)typeof(Form1).GetField("button1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                var tray = (NotifyIcon)typeof(Form1).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

                button.PerformClick();
                Application.DoEvents();
                Assert.False(form.Visible);
                Assert.True(tray.Visible);
                Assert.False(form.ShowInTaskbar);

                // The handler is private, so it is invoked directly with the tray as sender.
                typeof(Form1).GetMethod("notifyIcon_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { tray, System.EventArgs.Empty });
                Application.DoEvents();
                Assert.True(form.Visible);
                Assert.False(tray.Visible);
                Assert.True(form.ShowInTaskbar);
            }
        }
    }
}
