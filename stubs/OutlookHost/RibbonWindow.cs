// Part of the host example (see Program.cs): the add-in's ribbon XML as a window. Buttons and
// labels call the add-in's callbacks by the names the XML gives, as Office does.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;

namespace OutlookHost
{
    internal sealed class RibbonWindow : Form, IRibbonUI
    {
        private readonly object _addIn;
        private readonly List<Action> _refreshers = new List<Action>();

        public RibbonWindow(IRibbonExtensibility addIn)
        {
            _addIn = addIn;
            Text = "Outlook (deneme ana programı)";
            ClientSize = new Size(640, 140);
            var ribbon = XDocument.Parse(addIn.GetCustomUI("Microsoft.Outlook.Explorer")).Root;
            var groups = new FlowLayoutPanel { Dock = DockStyle.Fill };
            // Every group of every tab is shown in one window, whereas Office shows only the
            // selected tab.
            foreach (var group in ribbon.Descendants(ribbon.Name.Namespace + "group"))
            {
                var controls = new FlowLayoutPanel { Dock = DockStyle.Fill };
                foreach (var element in group.Elements())
                {
                    // Any element other than a button becomes a label, whereas Office draws each
                    // control type, such as a check box or a menu, as its own kind.
                    var control = element.Name.LocalName == "button"
                        ? (Control)new Button { AutoSize = true, Name = (string)element.Attribute("id") }
                        : new Label { AutoSize = true, Name = (string)element.Attribute("id"), Padding = new Padding(0, 8, 0, 0) };
                    control.Text = (string)element.Attribute("label");
                    var ribbonControl = new RibbonControl((string)element.Attribute("id"));
                    var onAction = (string)element.Attribute("onAction");
                    var getEnabled = (string)element.Attribute("getEnabled");
                    var getLabel = (string)element.Attribute("getLabel");
                    if (onAction != null) { control.Click += (sender, e) => Call(onAction, ribbonControl); }
                    if (getEnabled != null) { _refreshers.Add(() => control.Enabled = (bool)Call(getEnabled, ribbonControl)); }
                    if (getLabel != null) { _refreshers.Add(() => control.Text = (string)Call(getLabel, ribbonControl)); }
                    controls.Controls.Add(control);
                }
                var box = new GroupBox { Text = (string)group.Attribute("label"), Size = new Size(620, 110) };
                box.Controls.Add(controls);
                groups.Controls.Add(box);
            }
            Controls.Add(groups);
            Call((string)ribbon.Attribute("onLoad"), this);
            ((IRibbonUI)this).Invalidate();
        }

        /// <summary>Office asks every callback again; the add-in calls this on the UI thread.</summary>
        void IRibbonUI.Invalidate()
        {
            _refreshers.ForEach(refresh => refresh());
        }

        private object Call(string callback, object argument)
        {
            return _addIn.GetType().GetMethod(callback).Invoke(_addIn, new[] { argument });
        }

        private sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id)
            {
                Id = id;
            }

            public string Id { get; }
        }
    }
}
