using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Office.Core;
using SelvaLin.Client.AddIn.Common.AddIn;
using SelvaLin.Client.AddIn.Common.Extensions;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Models.Enums;
using SelvaLin.Client.Common.Services;

namespace SelvaLin.Client.AddInHost
{
    /// <summary>
    /// Starts the add-in in the stand-in Office window, as Office starts it, then clicks the ribbon
    /// control or calls the host function named on the command line, as a user or a page would:
    /// AddInHost [--client PowerPoint|Word|Excel] [--open document] [step [-- step]...], where a step
    /// is a ribbon control id or a host function with its arguments.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var command = args.ToList();
            var clientType = (ClientType)Enum.Parse(typeof(ClientType), TakeOption(command, "--client") ?? ConfigurationManager.AppSettings["ClientType"]);
            var document = TakeOption(command, "--open");
            var steps = new List<List<string>> { new List<string>() };
            foreach (var argument in command)
            {
                if (argument == "--")
                {
                    steps.Add(new List<string>());
                }
                else
                {
                    steps.Last().Add(argument);
                }
            }

            steps.RemoveAll(step => step.Count == 0);

            // The add-in runs on Office's UI thread; the library captures its context when the
            // services are registered.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var appInfo = new HostAppInfo(clientType);
            var office = new OfficeWindow(appInfo.AppName, "16.0");
            office.Show();
            var services = new ServiceCollection()
                .AddSingleton<IAppInfo>(appInfo)
                .AddSingleton<IApplicationService>(new ApplicationService(office))
                .AddHostServices()
                .AddCommonServices()
                .AddCommonFormConfigs()
                .AddApplicationInsightsLogging(AppConfig.ApplicationInsightsConnectionString, new OperationTelemetrySampleSettings())
                .AddLogging(builder => builder.AddConsole().AddFilter("System.Net.Http", LogLevel.Warning));
            using (var provider = services.BuildServiceProvider())
            {
                _ = provider.StartAsync(office);

                // Once Office's message loop runs: the document opens, then each command in turn,
                // two seconds apart, as a user or a page would act.
                SynchronizationContext.Current.Post(async _ =>
                {
                    if (document != null)
                    {
                        office.Open(document);
                    }

                    foreach (var step in steps)
                    {
                        Run(office, provider.GetRequiredService<Functions>(), step[0], step.Skip(1).ToArray());
                        await Task.Delay(2000);
                    }
                }, null);
                Application.Run(office);
            }
        }

        /// <summary>
        /// A host function is called with the arguments converted to its parameters' types and its
        /// answer printed; any other name is a ribbon control, clicked.
        /// </summary>
        private static void Run(OfficeWindow office, Functions functions, string name, string[] arguments)
        {
            var function = typeof(Functions).GetMethods().FirstOrDefault(method => method.Name == name
                && method.GetParameters().Length >= arguments.Length && method.GetParameters().Count(parameter => !parameter.IsOptional) <= arguments.Length);
            if (function == null)
            {
                office.Ribbon.Press(name);
                return;
            }

            var values = function.GetParameters().Select((parameter, i) =>
            {
                if (i >= arguments.Length)
                {
                    return parameter.DefaultValue;
                }

                var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
                return type.IsEnum ? Enum.Parse(type, arguments[i]) : Convert.ChangeType(arguments[i], type, CultureInfo.InvariantCulture);
            });
            Console.WriteLine(name + ": " + function.Invoke(functions, values.ToArray()));
        }

        private static string TakeOption(List<string> arguments, string option)
        {
            var i = arguments.IndexOf(option);
            if (i < 0 || i + 1 >= arguments.Count)
            {
                return null;
            }

            var value = arguments[i + 1];
            arguments.RemoveRange(i, 2);
            return value;
        }
    }
}
