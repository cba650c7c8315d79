using GUI_TLx493D.DataStructs;
using GUI_TLx493D.Views.Scenarios;
using RALVEREL.DataStructs;
using RALVEREL.Views;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace GUI_TLx493D.Views
{
    /// <summary>
    /// The content beside the control panel: the scenario menu in a ViewContainer. Frames from the
    /// pipeline pass through the rolling average to the open scenario, and the controls'
    /// parameters reach every scenario, the latest of each before its first on_open.
    /// </summary>
    public class ViewContent : UserControl, IViewContent
    {
        private readonly ViewContainer container = new ViewContainer();
        private readonly ViewScenarios menu = new ViewScenarios();
        private readonly FilterRollingAverage filter = new FilterRollingAverage();
        /// <summary>
        /// Latest value of each parameter, kept in the order the names first arrived.
        /// </summary>
        private readonly List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
        private readonly List<IScenario> scenarios_shown = new List<IScenario>();
        private volatile IScenario scenario_open;

        public ViewContent(IOPipeline ios)
        {
            menu.show_view_delegate = show_view;
            container.close_view_delegate = show_menu;
            // The lock covers the filter only: accept_data waits for the UI thread, which may be
            // waiting for this lock to change the filter. Only this frame thread calls input, so
            // the averaged frame is not overwritten while the scenario reads it.
            DataframeTLx493D averaged = null;
            filter.output_delegate = frame => averaged = frame;
            ios.DataReady += (sender, e) =>
            {
                DataframeTLx493D frame;
                lock (filter) { averaged = null; filter.input((DataframeTLx493D)e.data); frame = averaged; }
                if (frame != null)
                {
                    scenario_open?.accept_data(frame);
                }
            };
            // The scenario open when the device disconnects is closed as well.
            Unloaded += (sender, e) => close_scenario();
            show_menu();
            Content = container;
        }

        public void accept_parameter(string name, object value)
        {
            switch (name)
            {
                case "filter_capacity":
                    lock (filter) { filter.set_capacity((short)value); }
                    return;
                case "filter_clear":
                    lock (filter) { filter.clear(); }
                    return;
            }
            int index = parameters.FindIndex(p => p.Key == name);
            if (index == -1)
            {
                parameters.Add(new KeyValuePair<string, object>(name, value));
            }
            else
            {
                parameters[index] = new KeyValuePair<string, object>(name, value);
            }
            scenarios_shown.ForEach(s => s.accept_parameter(name, value));
        }

        private void show_view(UIElement view, string title)
        {
            IScenario scenario = (IScenario)view;
            if (!scenarios_shown.Contains(scenario))
            {
                parameters.ForEach(p => scenario.accept_parameter(p.Key, p.Value));
                scenarios_shown.Add(scenario);
            }
            container.scenario = view;
            container.title = title;
            scenario.on_open();
            scenario_open = scenario;
        }

        private void show_menu()
        {
            close_scenario();
            container.scenario = menu;
            container.title = "Scenarios";
        }

        private void close_scenario()
        {
            IScenario scenario = scenario_open;
            scenario_open = null;
            scenario?.on_close();
        }
    }
}
