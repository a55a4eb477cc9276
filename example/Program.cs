// Stands in for the TestComplete host: it creates the hook's classes inside a WPF application
// and calls them from a thread of its own, as the host does through COM. Runs only on Windows (WPF).
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RalneRex.TestComplete15.Hook.Example
{
    // The host's part: prints each event that the hook passes on
    class ConsoleEventHandler : ItcWPFEventHandler
    {
        /// <summary>
        /// Prints the routed event's name by casting EventArgs to RoutedEventArgs, so it relies on
        /// the hook always passing that type for routed events.
        /// </summary>
        public void OnRoutedEvent(object Sender, object EventArgs, int RoutedEventID)
        {
            Console.WriteLine("Routed event {0} ({1}) from {2}", RoutedEventID, ((RoutedEventArgs)EventArgs).RoutedEvent.Name, Sender.GetType().Name);
        }

        public void OnDirectEvent(object Sender, object EventArgs, int DirectEventID)
        {
            Console.WriteLine("Direct event {0} from {1}", DirectEventID, Sender.GetType().Name);
        }
    }

    static class Program
    {
        /// <summary>
        /// WPF requires an STA thread to create the Grid, Window and other elements below.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Grid grid = new Grid();
            // Three equal columns hold the label, text box and button side by side; the label
            // stays in column 0 by default.
            for (int i = 0; i < 3; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            Label label = new Label { Content = "User name:" };
            TextBox textBox = new TextBox { Name = "userName", MinWidth = 120 };
            Grid.SetColumn(textBox, 1);
            Button button = new Button { Name = "okButton", Content = "OK" };
            Grid.SetColumn(button, 2);
            grid.Children.Add(label);
            grid.Children.Add(textBox);
            grid.Children.Add(button);
            Window window = new Window { Title = "WPFServices example", Content = grid, SizeToContent = SizeToContent.WidthAndHeight };

            WPFServices services = new WPFServices();
            services.Initialize(true);

            WPFEventHandlingHelper events = new WPFEventHandlingHelper();
            events.Initialize(new ConsoleEventHandler());
            // Reflection reads the public static RoutedEvent field ButtonBase.ClickEvent; the IDs
            // 1 and 2 given here are what ConsoleEventHandler prints back.
            events.RegisterRoutedEvent(typeof(ButtonBase).GetField("ClickEvent"), 1);
            events.SubscribeToRoutedEvents(window);
            events.RegisterDirectEvent(typeof(Window), "Activated", 2);
            events.SubscribeToDirectEvents(window);

            // The host calls from its own thread, so each call goes to the window's Dispatcher
            window.Loaded += delegate
            {
                // Starting the caller from Loaded means the window and its tree exist and are laid
                // out before any call is made.
                Thread host = new Thread(() => CallAsHost(services, window, textBox, button));
                // A background thread does not keep the process alive once the window closes.
                host.IsBackground = true;
                host.Start();
            };
            // Run blocks in the message loop until the window closes, and Loaded fires inside it.
            new Application().Run(window);
        }

        static void CallAsHost(WPFServices services, Window window, TextBox textBox, Button button)
        {
            Console.WriteLine("Windows: {0}", services.GetWindows().Length);
            PrintTree(services, window, 0);

            IntPtr hwnd;
            double[] vertexes;
            double width, height;
            services.GetControlLocationInfo(button, out hwnd, out vertexes, out width, out height);
            Console.WriteLine("Button location: window {0}, vertexes {1}, size {2} x {3}", hwnd, string.Join(", ", vertexes), width, height);

            // PointToScreen must run on the element's own thread, hence the explicit Invoke; it
            // maps the button's centre to screen pixels.
            Point centre = button.Dispatcher.Invoke(() => button.PointToScreen(new Point(button.ActualWidth / 2, button.ActualHeight / 2)));
            // The cast truncates, so a centre at 153.7 becomes 153, which is still inside the
            // button.
            object hit = services.HitTest(window, (int)centre.X, (int)centre.Y, false);
            Console.WriteLine("HitTest at {0}: {1}", centre, hit == null ? "nothing" : hit.GetType().Name);

            AttachedPropertyInfoList properties = services.GetAttachedPropertiesInfo(textBox);
            for (int i = 0; i < properties.GetCount(); i++)
                Console.WriteLine("Attached property of the TextBox: {0}.{1}", properties.GetItem(i).GetOwnerTypeName(), properties.GetItem(i).GetName());

            // Raising Click simulates a press so the routed subscription with ID 1 has something
            // to report.
            button.Dispatcher.Invoke(() => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button)));
            // Closing the only window ends Application.Run and so the program.
            window.Dispatcher.Invoke(window.Close);
        }

        static void PrintTree(WPFServices services, DependencyObject node, int depth)
        {
            // Indents two spaces per level, so depth 2 gets four spaces.
            Console.WriteLine("{0}{1} name=\"{2}\" caption=\"{3}\" index={4} schema={5}", new string(' ', depth * 2), node.GetType().Name,
                services.GetTCNodeName(node), services.GetTCNodeCaption(node), services.GetTCNodeIndex(node), services.GetNMProperties(node, true));
            // Recursing over each child prints the tree depth-first, each parent before its
            // children.
            foreach (DependencyObject child in services.GetChildren(node))
                PrintTree(services, child, depth + 1);
        }
    }
}
