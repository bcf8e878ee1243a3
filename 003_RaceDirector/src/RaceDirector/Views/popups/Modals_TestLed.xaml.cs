/*
 * Drives a test window that sends hand-set values to the LED output through a virtual connector.
 * Each write-only property reads SimConnectorManager.SimDataStruct, changes one or a few fields
 * and passes the result to VirtualConnector.UpdateSimDataStruct, so earlier settings carry over
 * between calls. The constructor starts the virtual connector before the view is built. Closing
 * the window clears SimConnectorManager.IsTestModalOpen and stops the connector.
 */
using RaceDirector.Classes;
using RaceDirector.Classes.Sims;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using SimDataStruct;

namespace RaceDirector.Views.popups;

public partial class Modals_TestLed : Window
{
    public float RPM
    {
        set
        {
            var data = SimConnectorManager.SimDataStruct;
            data.rpmPercentage = value;
            // RPM is derived as value times 150, so 40 gives 6000. Every RPM change also resets
            // the gear to "N".
            data.RPM = value * 150;
            data.gear = "N";
            VirtualConnector.UpdateSimDataStruct(data);
        }
    }

    public bool CarLeft
    {
        set
        {
            var data = SimConnectorManager.SimDataStruct;
            data.carLeftActive = value;
            VirtualConnector.UpdateSimDataStruct(data);
        }
    }

    public bool CarRight
    {
        set
        {
            var data = SimConnectorManager.SimDataStruct;
            data.carRightActive = value;
            VirtualConnector.UpdateSimDataStruct(data);
        }
    }

    public bool YellowFlag
    {
        set
        {
            var data = SimConnectorManager.SimDataStruct;
            data.yellowActive = value;
            VirtualConnector.UpdateSimDataStruct(data);
        }
    }

    public bool BlueFlag
    {
        set
        {
            var data = SimConnectorManager.SimDataStruct;
            data.blueActive = value;
            VirtualConnector.UpdateSimDataStruct(data);
        }
    }

    public bool GreenFlag
    {
        set
        {
            var data = SimConnectorManager.SimDataStruct;
            data.greenActive = value;
            VirtualConnector.UpdateSimDataStruct(data);
        }
    }

    public bool BlackFlag
    {
        set
        {
            var data = SimConnectorManager.SimDataStruct;
            data.blackActive = value;
            VirtualConnector.UpdateSimDataStruct(data);
        }
    }

    public bool PitLimiter
    {
        set
        {
            var data = SimConnectorManager.SimDataStruct;
            data.pitLimiterActive = value;
            VirtualConnector.UpdateSimDataStruct(data);
        }
    }

    public bool LowFuelAlarm
    {
        set
        {
            var data = SimConnectorManager.SimDataStruct;
            data.lowFuelWarning = value;
            VirtualConnector.UpdateSimDataStruct(data);
        }
    }

    public int DRS
    {
        set
        {
            var data = SimConnectorManager.SimDataStruct;
            data.drs = value;
            VirtualConnector.UpdateSimDataStruct(data);
        }
    }

    public int Gear
    {
        set
        {
            // Maps 0 and 2 to "N" and 1 to "R". Higher values shift down by two, so 3 gives "1"
            // and 8 gives "6". Negative values also take the last branch, so -1 gives "-3".
            var gear = value switch
            {
                0 => "N",
                1 => "R",
                2 => "N",
                _ => (value - 2).ToString(),
            };

            var data = SimConnectorManager.SimDataStruct;
            data.gear = gear;
            VirtualConnector.UpdateSimDataStruct(data);
        }
    }

    public Modals_TestLed()
    {
        var virtualConnector = new VirtualConnector();
        // The connector is started before InitializeComponent, so it is already running when the
        // view is built.
        SimConnectorManager.RunVirtualConnector(virtualConnector);

        InitializeComponent();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Runs on every close path, including the title-bar button and the close command below, so
        // the connector is always stopped.
        SimConnectorManager.IsTestModalOpen = false;
        SimConnectorManager.StopVirtualConnector();
    }

    private void OnModalMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // DragMove is called only while the left button is down, because WPF throws otherwise.
            DragMove();
        }
    }

    private void Close(object sender, ExecutedRoutedEventArgs e)
    {
        SimConnectorManager.IsTestModalOpen = false;
        // Resolves to Window.Close() with no arguments rather than this handler, and that call
        // then runs OnClosing.
        Close();
    }
}
