// Test helper standing for the callers of the licence check (005 MainClass.Start, 011 MainWindow):
// joins it as they do, then says it went on. Each line on stdin works the licence window like a
// user: "Key <text>" types into the key field, "Close" closes the window, any other word clicks
// the visible button of that name; then the window's visible texts are printed.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LicenseControl_Logic;

class Caller
{
    static void Main(string[] args)
    {
        log4net.Config.BasicConfigurator.Configure();
        new Thread(Drive) { IsBackground = true }.Start();
        if (SilentRegistration.RegisterAndCheckBlocked(args[0]))
            LicenseControl.Start(15, args[0], true);
        Console.WriteLine("went on");
    }

    static void Drive()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Form window;
            while ((window = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.IsHandleCreated)) == null)
                Thread.Sleep(50);
            string[] word = line.Split(new[] { ' ' }, 2);
            window.Invoke((Action)(() =>
            {
                if (word[0] == "Close")
                    window.Close();
                else if (word[0] == "Key")
                    window.Controls.Find("Key", true)[0].Text = word[1];
                else
                    window.Controls.Find(word[0], true).OfType<Button>().First(b => b.Visible).PerformClick();
                foreach (Label label in window.Controls.Find("Message", true).Where(c => c.Visible))
                    Console.WriteLine("window: " + label.Text);
            }));
        }
    }
}
