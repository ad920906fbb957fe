/*
 * Builds the add-in's ribbon when Revit starts. It gets a panel named "LanmeRel" from XUtils and
 * loads three icons embedded in the assembly. It then adds a "Zones" push button, a "Visualize"
 * pull-down holding two commands, and a "Filters" push button. Shutdown does nothing.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace XZone
{

    internal class App : IExternalApplication
    {
        /// <summary>
        /// Source of the embedded icon streams, which are looked up by full manifest resource name.
        /// </summary>
        private readonly Assembly dllAssembly = Assembly.GetExecutingAssembly();

        public Result OnStartup(UIControlledApplication a)
        {
            RibbonPanel ribbonPanel = XUtils.GetOrCreateRibbonPanel(a, "LanmeRel");
            // The one stream variable is reused for each icon, so each BitmapFrame is created
            // before the variable moves on to the next resource.
            Stream stream = dllAssembly.GetManifestResourceStream("XZone.Icons.zone_detective.png");
            BitmapFrame zoneIcon = BitmapFrame.Create(stream);
            stream = dllAssembly.GetManifestResourceStream("XZone.Icons.division_horizontal.png");
            BitmapFrame divideIcon = BitmapFrame.Create(stream);
            stream = dllAssembly.GetManifestResourceStream("XZone.Icons.Filters.png");
            BitmapFrame filterIcon = BitmapFrame.Create(stream);
            PushButton pb;
            XUtils.AddPushButton(ribbonPanel, typeof(CmdZoneUI), out pb, "Zones", divideIcon, "Transfer values from zones to elements within zones.");

            // Keys are the pull-down item captions and values are the command classes they run.
            var items = new Dictionary<string, Type>()
            {
                {"Create Visual", typeof(CmdZoneVisualizeUI)},
                {"Remove Visual",typeof(CmdRemoveVisualZones)}
            };
            var visualizeBtn = XUtils.AddPullDownButtons(ribbonPanel, items, "Visualize", null, "");
            // No image was passed when the pull-down was created, so its large icon is set on the
            // returned button here.
            visualizeBtn.LargeImage = zoneIcon;

            XUtils.AddPushButton(ribbonPanel, typeof(CmdElementFilters), out pb, "Filters", filterIcon, "Create Element Filters");
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication a)
        {
            return Result.Succeeded;
        }
    }
}
