// The host's part and no more: fills the Front API stand-in from a POS state JSON file, creates
// the plug-in, shows the host's plug-in menu and disposes the plug-in when the window closes.
using System;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using RenviNo.SyrvePOS.SmartKitchenScreenPlugin;
using Resto.Front.Api;

namespace ExampleHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var operations = JsonConvert.DeserializeObject<OperationService>(File.ReadAllText(args[0]));
            PluginContext.Operations = operations;
            PluginContext.Log = new Log(Console.Out);
            PluginContext.Integration = new Integration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configs"));

            Application.EnableVisualStyles();
            using (new SmartKitchenScreenPlugin())
            {
                var window = new Form { Text = "Point-of-sale host: plug-ins", Width = 400, Height = 200 };
                var menu = new FlowLayoutPanel { Dock = DockStyle.Fill };
                foreach (var entry in operations.PluginsMenu)
                {
                    var button = new Button { Text = entry.Caption, AutoSize = true };
                    button.Click += (sender, e) => entry.Callback();
                    menu.Controls.Add(button);
                }

                window.Controls.Add(menu);
                Application.Run(window);
            }
        }
    }
}
