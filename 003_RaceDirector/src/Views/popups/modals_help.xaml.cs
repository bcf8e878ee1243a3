/*
 * Shows a modal help window whose title and body are chosen by a string key, sized and placed over
 * the application's main window, with support buttons that open a device's manual, its downloads
 * or a contact window. The caller creates the window and calls OpenModal with a device and a key.
 * OpenModal clears the old body, looks up the device's support links into a field, builds one
 * wrapped TextBlock for the matching key, sets the main window as owner and blocks in ShowDialog.
 * Because the owner is set before ShowDialog, the SourceInitialized handler can copy the owner's
 * bounds while the window handle is being created. The stored links field is shared between
 * OpenModal and the button handlers, which read it only later, on a click. The contact handler
 * closes this window and hands off to a separate Modals window built entirely in code.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RaceDirector.Classes;
using RaceDirector.Hardware;

namespace RaceDirector.Views.popups
{
    /// <summary>
    /// Interaction logic for Modals_Help.xaml
    /// </summary>
    public partial class Modals_Help : Window
    {
        /// <summary>
        /// Support links for the device passed to the most recent OpenModal call, or null when
        /// DeviceSupportLinks.For returned none; the same null also collapses SupportButtons. The
        /// manual and downloads handlers read this field later, on a click, so OpenModal must
        /// assign it before ShowDialog starts the window's message loop.
        /// </summary>
        private DeviceSupportLinks.Links _links;

        /// <summary>
        /// The sizing handler is subscribed here rather than in OpenModal, so it is attached
        /// exactly once per instance and is already in place when the first ShowDialog creates the
        /// native window handle.
        /// </summary>
        public Modals_Help()
        {
            // Loads the XAML and creates the named elements used below, such as HelpContent,
            // SupportButtons, popupTitle and modalHelp; they are null until this call returns, so
            // nothing may touch them earlier in the constructor.
            InitializeComponent();
            // SourceInitialized is raised once per window instance, when the native handle is
            // created inside ShowDialog; by then OpenModal has already assigned Owner, and the
            // window is not yet visible, so the size change takes effect before the first frame is
            // drawn.
            SourceInitialized += OnModalSourceInitialized;
        }

        /// <summary>
        /// Makes the modal cover exactly the owner's rectangle so it lies as an overlay on the main
        /// window. For example, an owner at Left 100, Top 50 with a rendered size of 1280 by 720
        /// gives this window Left 100, Top 50, Width 1280 and Height 720.
        /// </summary>
        private void OnModalSourceInitialized(object sender, EventArgs e)
        {
            // Owner comes from Application.Current.MainWindow in OpenModal and can be null, for
            // instance when the application has no main window set; in that case the size and
            // position given in the XAML stay in force.
            if (Owner != null)
            {
                // ActualWidth and ActualHeight are the owner's rendered size; its Width and Height
                // properties are the requested values and can be NaN for a window that sizes
                // itself, which would give this window no usable size.
                Width = Owner.ActualWidth;
                Height = Owner.ActualHeight;
                // Left and Top are screen coordinates of the owner's frame, so both windows share
                // one top-left corner; because the handler runs only once, later moves or resizes
                // of the owner are not followed while the modal is open.
                Left = Owner.Left;
                Top = Owner.Top;
            }
        }

        /// <summary>
        /// Fills the window for one help topic and shows it modally, returning only after the
        /// window is closed. device may be null. contentType picks the title and body by exact,
        /// case-sensitive string match; a key with no case, or null, adds no body and leaves
        /// popupTitle showing whatever text it had before, either the XAML default or the title of
        /// an earlier topic.
        /// </summary>
        public void OpenModal(GridDevice device, string contentType)
        {
            // Removes whatever an earlier call added, so the body holds at most the one TextBlock
            // built below instead of stacking topics one under another.
            HelpContent.Children.Clear();

            // The lookup is keyed by the device's runtime type, or by null when device is null,
            // and not by contentType; which support links are offered therefore follows the device
            // object passed in, independent of the topic key.
            _links = DeviceSupportLinks.For(device?.GetType());
            // Collapsed, unlike Hidden, also removes the support buttons from layout, so a topic
            // without links shows no empty gap where they would have been.
            SupportButtons.Visibility = _links != null ? Visibility.Visible : Visibility.Collapsed;

            // Define the help content based on contentType
            TextBlock helpTextBlock = new TextBlock();

            // Every case below follows the same four steps: set the title, assign the body string,
            // enable wrapping and the shared dark text style, then add the block to HelpContent. A
            // block is added only inside a case, so a key that matches none leaves the body empty.
            // Many keys carry word-for-word the same body, so a wording change must be repeated in
            // each copy.
            switch (contentType)
            {
                // Topic for W15_controller: Simple and Expert wheel modes, the clutch bitepoint
                // slider that the text ties to Expert Mode, and the encoder, button and clutch bar
                // feedback shown on the controller page.
                case "W15_controller":
                    popupTitle.Text = "W15 controller";
                    // The literals joined with + form one string; each "\n" ends a line and "\n\n"
                    // leaves an empty line between sections, and the bullet characters are plain
                    // text, not list markup, so the TextBlock shows them exactly as typed.
                    helpTextBlock.Text = "Controller Settings Help\n\n" +
                                        "WHEEL MODE\n\n" +
                                        "Simple Mode:\n" +
                                        "• All encoders operate in incremental mode (up/down)\n" +
                                        "• The circles show +/- symbols when operated\n" +
                                        "Expert Mode:\n" +
                                        "• Each encoder can be individually configured\n" +
                                        "• Switch between incremental mode and positional mode\n" +
                                        "• Click on any numbered circle to toggle that encoder's mode\n" +
                                        "CLUTCH BITEPOINT ADJUSTMENT\n" +
                                        "(Available only in Expert Mode)\n\n" +
                                        "• Adjusts the clutch engagement percentage when the middle front encoder is set to position 2\n" +
                                        "• Use the slider to set your preferred bitepoint (0-100%)\n" +
                                        "• This determines how much clutch is applied at the bitepoint position\n" +
                                        "• Can also be adjusted directly from the wheel\n\n" +
                                        "VISUAL FEEDBACK\n\n" +
                                        "Encoder Position Display:\n" +
                                        "• Large numbered circles show the current encoder positions\n" +
                                        "• In Simple Mode: Displays +/- symbols when rotated\n" +
                                        "• In Expert Mode: Shows actual position values or brief +/- indicators when on incremental mode\n\n" +
                                        "Button Feedback:\n" +
                                        "• Buttons light up when pressed\n" +
                                        "• Visual confirmation of all button inputs\n\n" +
                                        "Clutch Bar:\n" +
                                        "• Grey progress bar on the right side shows real-time clutch position\n" +
                                        "• Provides immediate feedback when operating the clutch paddle\n\n";
                    // Wrapping is needed because many bullet lines are longer than the window is
                    // wide; without it a TextBlock lays each line out at full length and the
                    // overflow is cut off instead of continuing on the next line.
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    // FindResource searches this window's resource chain and then the application
                    // resources, and throws when the key is missing; the cast then requires that
                    // resource to be a Style, so renaming or retyping FontStyleDark makes every
                    // topic fail at this step.
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    // Adding the block to HelpContent is what makes the text visible; the block
                    // belongs to this call only and is discarded by the Clear at the start of the
                    // next OpenModal call.
                    HelpContent.Children.Add(helpTextBlock);

                    // C# forbids falling through from one non-empty case into the next, so every
                    // branch must end in break.
                    break;

                // Topic for W15_display: the dash gallery, the brightness slider and assigning
                // inputs to control buttons, followed by a Launch Practice section that the
                // P911_display text lacks.
                case "W15_display":
                    popupTitle.Text = "W15 display";
                    // Apart from its closing Launch Practice section, this body matches the
                    // P911_display text word for word, so a change to the shared dash, brightness
                    // or controls wording belongs in both places.
                    helpTextBlock.Text = "Display Settings Help\n\n" +
                                        "CURRENT DASH SETTINGS\n\n" +
                                        "Selected Dash:\n" +
                                        "• Click the 'Selected Dash' button to open the dash gallery\n" +
                                        "• Browse through all available dash designs\n" +
                                        "• Select your preferred dash design\n\n" +
                                        "BRIGHTNESS\n\n" +
                                        "• Use the slider to adjust the screen brightness (0-100%)\n" +
                                        "• Adjust according to your environment and preference\n\n" +
                                        "CONTROLS\n\n" +
                                        "Button Assignment:\n" +
                                        "• Click any control button to assign joystick or keyboard input\n" +
                                        "• Press the desired button/key when prompted\n" +
                                        "• 'Press button to assign action' will guide you through the process\n\n" +
                                        "Launch Practice:\n" +
                                        "• Special function to trigger launch practice mode\n" +
                                        "• Only available on the official Mercedes AMG W15 dash\n" +
                                        "• Activates F1-style launch control practice functionality\n\n";
                    // The wrap, style and add steps are written out again in every branch instead
                    // of being shared, so a change to how help text is shown must be copied into
                    // each case.
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for W15_leds. Its body is identical to the P911_leds, MPX_leds, DDU_leds,
                // DDU10_leds and Brows_leds bodies; only the title differs between these six keys.
                case "W15_leds":
                    popupTitle.Text = "W15 LEDs";
                    // Sections come in the order profile selection and management, master
                    // brightness, the effect list with adding, priority and deletion, then the LED
                    // test page; the priority bullets say the highest effect in the list wins when
                    // several conditions hold.
                    helpTextBlock.Text = "LED Settings Help\n\n" +
                                        "LED PROFILE\n\n" +
                                        "Profile Selection:\n" +
                                        "• Use the LED Profile dropdown to load any saved LED profile\n" +
                                        "• Profiles contain complete LED configurations with multiple effects\n" +
                                        "• Switch between different profiles for various racing scenarios\n" +
                                        "• Each profile remembers all your custom LED settings\n\n" +
                                        "Profile Management:\n" +
                                        "• Save: Overwrites the current profile with your changes or create a copy with a different name\n" +
                                        "• New: Creates a blank profile to start fresh\n" +
                                        "• Delete: Deletes current profile\n\n" +
                                        "LED BRIGHTNESS\n\n" +
                                        "• Master brightness control for all LEDs (0-100%)\n" +
                                        "• Does not change individual effect colors, only brightness\n\n" +
                                        "EFFECT LIST\n\n" +
                                        "Editing Effects:\n" +
                                        "• Open a effect to edit it\n" +
                                        "• Press any led in the wheelimage to add or remove it\n\n" +
                                        "Adding Effects:\n" +
                                        "• Use 'Add Effect...' dropdown to create new LED effects\n" +
                                        "• Breathing Effect: Smooth fade in/out animation\n" +
                                        "• Static Effect: Solid color when conditions are met\n" +
                                        "• Sequential Effect: LEDs light up in sequence\n" +
                                        "• Wave Effect: Rolling wave pattern across LEDs\n\n" +
                                        "Effect Priority:\n" +
                                        "• Drag and drop effects to change their order\n" +
                                        "• Higher position in list = higher priority\n" +
                                        "• When multiple conditions are true, the highest priority effect is displayed\n" +
                                        "• Keep 'always-on' functions at the bottom of the list to prevent other functions from being hidden.\n\n" +
                                        "Effect Management:\n" +
                                        "• Drag any effect to the trash bin at the bottom to delete it\n" +
                                        "• Each effect can be individually configured and enabled/disabled\n" +
                                        "• Combine multiple effects for sophisticated LED patterns\n\n" +
                                        "TEST ALL LEDS\n\n" +
                                        "• Click 'Test all LEDs >' to open the LED testing interface\n" +
                                        "• Simulate racing conditions to preview your LED profile\n" +
                                        "• Test RPM, flags, warnings, and other triggers\n" +
                                        "• Verify your effects work correctly before racing\n\n";
                    // Wrapping matters most for long bodies like this one, whose priority bullets
                    // run past a typical window width.
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for W15_support, describing the Owner's Manual, Downloads and Contact us
                // buttons. Whether SupportButtons is shown at all depends on the _links lookup
                // above, not on this key.
                case "W15_support":
                    popupTitle.Text = "W15 Support";
                    // This body is shared word for word by every other key ending in _support in
                    // this switch, from P911_support through Handbrake_support.
                    helpTextBlock.Text = "Product Support Help\n\n" +
                                        "SUPPORT RESOURCES\n\n" +
                                        "Owner's Manual:\n" +
                                        "• Opens the complete product manual in your web browser\n" +
                                        "• Contains detailed setup instructions and troubleshooting guides\n" +
                                        "• Includes technical specifications and safety information\n" +
                                        "• Reference for advanced configuration and maintenance\n\n" +
                                        "Downloads:\n" +
                                        "• Access to latest firmware updates and software releases\n\n" +
                                        "Contact us:\n" +
                                        "• Direct access to technical support team\n" +
                                        "• Submit support tickets for technical issues\n" +
                                        "• Request assistance with product setup\n" +
                                        "• Get help with compatibility questions\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for P911_controller: the three dual clutch modes (button, dual axis and
                // bitepoint), encoder and push feedback, and the one or two clutch bars. The
                // MPX_controller case carries the same body under its own title.
                case "P911_controller":
                    popupTitle.Text = "Porsche RSR controller";
                    // In this body the bitepoint mode has both paddles act as one analog control,
                    // with the left paddle's range set by the bitepoint setting; the clutch bar
                    // section says the number of bars follows the chosen mode.
                    helpTextBlock.Text = "Controller Settings Help\n\n"+
                        "Dual clutch mode\n" +
                        "Button Mode:\n" +
                        "• Both paddles function as an individual momentary (on/off) button\n" +
                        "• Activation/treshold can not be configured\n\n" +
                        "Dual axis mode:\n"+
                        "• Each paddle will function as a fully analog control (0-100%)\n"+
                        "• This could be helpfull if you want to assign brake and throttle to hand controls\n\n"+
                        "Bitepoint mode:\n" +
                        "• Both paddles combined behave as one fully analog control (0-100%)\n"+
                        "• The right paddle behaves as a regular clutch from 0-100%\n"+
                        "• The left paddle range is controlled by the 'clucth bitepoint adjustment' setting\n\n"+
                        "VISUAL FEEDBACK\n"+
                        "Encoder Position/input Display:\n" +
                        "• Displays +/- symbols when rotatedto indicate the output\n" +
                        "• Push inputs will light up when manipulated\n\n"+
                        "Clutch Bar(s):\n"+
                        "• The appearance of one or two clutch bars depends on the selected 'Dual clutch mode'\n"+
                        "• This provides useful feedback to check calibration and function of both clutch paddles\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for P911_display: the same dash, brightness and button assignment text as
                // W15_display, ending after the controls section.
                case "P911_display":
                    popupTitle.Text = "Porsche RSR display";
                    helpTextBlock.Text = "Display Settings Help\n\n" +
                                        "CURRENT DASH SETTINGS\n\n" +
                                        "Selected Dash:\n" +
                                        "• Click the 'Selected Dash' button to open the dash gallery\n" +
                                        "• Browse through all available dash designs\n" +
                                        "• Select your preferred dash design\n\n" +
                                        "BRIGHTNESS\n\n" +
                                        "• Use the slider to adjust the screen brightness (0-100%)\n" +
                                        "• Adjust according to your environment and preference\n\n" +
                                        "CONTROLS\n\n" +
                                        "Button Assignment:\n" +
                                        "• Click any control button to assign joystick or keyboard input\n" +
                                        "• Press the desired button/key when prompted\n" +
                                        "• 'Press button to assign action' will guide you through the process\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for P911_leds; it uses the common LED body described at the W15_leds case.
                case "P911_leds":
                    popupTitle.Text = "Porsche RSR LEDs";
                    helpTextBlock.Text = "LED Settings Help\n\n" +
                                        "LED PROFILE\n\n" +
                                        "Profile Selection:\n" +
                                        "• Use the LED Profile dropdown to load any saved LED profile\n" +
                                        "• Profiles contain complete LED configurations with multiple effects\n" +
                                        "• Switch between different profiles for various racing scenarios\n" +
                                        "• Each profile remembers all your custom LED settings\n\n" +
                                        "Profile Management:\n" +
                                        "• Save: Overwrites the current profile with your changes or create a copy with a different name\n" +
                                        "• New: Creates a blank profile to start fresh\n" +
                                        "• Delete: Deletes current profile\n\n" +
                                        "LED BRIGHTNESS\n\n" +
                                        "• Master brightness control for all LEDs (0-100%)\n" +
                                        "• Does not change individual effect colors, only brightness\n\n" +
                                        "EFFECT LIST\n\n" +
                                        "Editing Effects:\n" +
                                        "• Open a effect to edit it\n" +
                                        "• Press any led in the wheelimage to add or remove it\n\n" +
                                        "Adding Effects:\n" +
                                        "• Use 'Add Effect...' dropdown to create new LED effects\n" +
                                        "• Breathing Effect: Smooth fade in/out animation\n" +
                                        "• Static Effect: Solid color when conditions are met\n" +
                                        "• Sequential Effect: LEDs light up in sequence\n" +
                                        "• Wave Effect: Rolling wave pattern across LEDs\n\n" +
                                        "Effect Priority:\n" +
                                        "• Drag and drop effects to change their order\n" +
                                        "• Higher position in list = higher priority\n" +
                                        "• When multiple conditions are true, the highest priority effect is displayed\n" +
                                        "• Keep 'always-on' functions at the bottom of the list to prevent other functions from being hidden.\n\n" +
                                        "Effect Management:\n" +
                                        "• Drag any effect to the trash bin at the bottom to delete it\n" +
                                        "• Each effect can be individually configured and enabled/disabled\n" +
                                        "• Combine multiple effects for sophisticated LED patterns\n\n" +
                                        "TEST ALL LEDS\n\n" +
                                        "• Click 'Test all LEDs >' to open the LED testing interface\n" +
                                        "• Simulate racing conditions to preview your LED profile\n" +
                                        "• Test RPM, flags, warnings, and other triggers\n" +
                                        "• Verify your effects work correctly before racing\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for P911_support; it uses the common support body described at the
                // W15_support case.
                case "P911_support":
                    popupTitle.Text = "Porsche RSR Support";
                    helpTextBlock.Text = "Product Support Help\n\n" +
                                        "SUPPORT RESOURCES\n\n" +
                                        "Owner's Manual:\n" +
                                        "• Opens the complete product manual in your web browser\n" +
                                        "• Contains detailed setup instructions and troubleshooting guides\n" +
                                        "• Includes technical specifications and safety information\n" +
                                        "• Reference for advanced configuration and maintenance\n\n" +
                                        "Downloads:\n" +
                                        "• Access to latest firmware updates and software releases\n\n" +
                                        "Contact us:\n" +
                                        "• Direct access to technical support team\n" +
                                        "• Submit support tickets for technical issues\n" +
                                        "• Request assistance with product setup\n" +
                                        "• Get help with compatibility questions\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for MPX_controller; it has the same body as P911_controller and differs
                // only in its title.
                case "MPX_controller":
                    popupTitle.Text = "MPX controller";
                    helpTextBlock.Text = "Controller Settings Help\n\n"+
                        "Dual clutch mode\n" +
                        "Button Mode:\n" +
                        "• Both paddles function as an individual momentary (on/off) button\n" +
                        "• Activation/treshold can not be configured\n\n" +
                        "Dual axis mode:\n"+
                        "• Each paddle will function as a fully analog control (0-100%)\n"+
                        "• This could be helpfull if you want to assign brake and throttle to hand controls\n\n"+
                        "Bitepoint mode:\n" +
                        "• Both paddles combined behave as one fully analog control (0-100%)\n"+
                        "• The right paddle behaves as a regular clutch from 0-100%\n"+
                        "• The left paddle range is controlled by the 'clucth bitepoint adjustment' setting\n\n"+
                        "VISUAL FEEDBACK\n"+
                        "Encoder Position/input Display:\n" +
                        "• Displays +/- symbols when rotatedto indicate the output\n" +
                        "• Push inputs will light up when manipulated\n\n"+
                        "Clutch Bar(s):\n"+
                        "• The appearance of one or two clutch bars depends on the selected 'Dual clutch mode'\n"+
                        "• This provides useful feedback to check calibration and function of both clutch paddles\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for MPX_leds; it uses the common LED body. There is no MPX_display key in
                // this switch, so that key would fall through every case and leave the body empty.
                case "MPX_leds":
                    popupTitle.Text = "MPX LEDs";
                    helpTextBlock.Text = "LED Settings Help\n\n" +
                                        "LED PROFILE\n\n" +
                                        "Profile Selection:\n" +
                                        "• Use the LED Profile dropdown to load any saved LED profile\n" +
                                        "• Profiles contain complete LED configurations with multiple effects\n" +
                                        "• Switch between different profiles for various racing scenarios\n" +
                                        "• Each profile remembers all your custom LED settings\n\n" +
                                        "Profile Management:\n" +
                                        "• Save: Overwrites the current profile with your changes or create a copy with a different name\n" +
                                        "• New: Creates a blank profile to start fresh\n" +
                                        "• Delete: Deletes current profile\n\n" +
                                        "LED BRIGHTNESS\n\n" +
                                        "• Master brightness control for all LEDs (0-100%)\n" +
                                        "• Does not change individual effect colors, only brightness\n\n" +
                                        "EFFECT LIST\n\n" +
                                        "Editing Effects:\n" +
                                        "• Open a effect to edit it\n" +
                                        "• Press any led in the wheelimage to add or remove it\n\n" +
                                        "Adding Effects:\n" +
                                        "• Use 'Add Effect...' dropdown to create new LED effects\n" +
                                        "• Breathing Effect: Smooth fade in/out animation\n" +
                                        "• Static Effect: Solid color when conditions are met\n" +
                                        "• Sequential Effect: LEDs light up in sequence\n" +
                                        "• Wave Effect: Rolling wave pattern across LEDs\n\n" +
                                        "Effect Priority:\n" +
                                        "• Drag and drop effects to change their order\n" +
                                        "• Higher position in list = higher priority\n" +
                                        "• When multiple conditions are true, the highest priority effect is displayed\n" +
                                        "• Keep 'always-on' functions at the bottom of the list to prevent other functions from being hidden.\n\n" +
                                        "Effect Management:\n" +
                                        "• Drag any effect to the trash bin at the bottom to delete it\n" +
                                        "• Each effect can be individually configured and enabled/disabled\n" +
                                        "• Combine multiple effects for sophisticated LED patterns\n\n" +
                                        "TEST ALL LEDS\n\n" +
                                        "• Click 'Test all LEDs >' to open the LED testing interface\n" +
                                        "• Simulate racing conditions to preview your LED profile\n" +
                                        "• Test RPM, flags, warnings, and other triggers\n" +
                                        "• Verify your effects work correctly before racing\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for MPX_support; it uses the common support body.
                case "MPX_support":
                    popupTitle.Text = "MPX Support";
                    helpTextBlock.Text = "Product Support Help\n\n" +
                                        "SUPPORT RESOURCES\n\n" +
                                        "Owner's Manual:\n" +
                                        "• Opens the complete product manual in your web browser\n" +
                                        "• Contains detailed setup instructions and troubleshooting guides\n" +
                                        "• Includes technical specifications and safety information\n" +
                                        "• Reference for advanced configuration and maintenance\n\n" +
                                        "Downloads:\n" +
                                        "• Access to latest firmware updates and software releases\n\n" +
                                        "Contact us:\n" +
                                        "• Direct access to technical support team\n" +
                                        "• Submit support tickets for technical issues\n" +
                                        "• Request assistance with product setup\n" +
                                        "• Get help with compatibility questions\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for DDU_display. Its body matches P911_display except that the controls
                // heading limits button assignment to browsing through multipage dash designs.
                case "DDU_display":
                    popupTitle.Text = "DDU display";
                    // Only the heading line under CONTROLS differs from the P911_display body; the
                    // dash gallery and brightness sections are the same text.
                    helpTextBlock.Text = "Display Settings Help\n\n" +
                                        "CURRENT DASH SETTINGS\n\n" +
                                        "Selected Dash:\n" +
                                        "• Click the 'Selected Dash' button to open the dash gallery\n" +
                                        "• Browse through all available dash designs\n" +
                                        "• Select your preferred dash design\n\n" +
                                        "BRIGHTNESS\n\n" +
                                        "• Use the slider to adjust the screen brightness (0-100%)\n" +
                                        "• Adjust according to your environment and preference\n\n" +
                                        "CONTROLS\n\n" +
                                        "Button Assignment for browsing through multipage dash designs:\n" +
                                        "• Click any control button to assign joystick or keyboard input\n" +
                                        "• Press the desired button/key when prompted\n" +
                                        "• 'Press button to assign action' will guide you through the process\n\n";

                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for DDU_leds. Its title "DDU LEDs" is also the DDU10_leds title, so both
                // keys produce identical windows.
                case "DDU_leds":
                    popupTitle.Text = "DDU LEDs";
                    helpTextBlock.Text = "LED Settings Help\n\n" +
                                        "LED PROFILE\n\n" +
                                        "Profile Selection:\n" +
                                        "• Use the LED Profile dropdown to load any saved LED profile\n" +
                                        "• Profiles contain complete LED configurations with multiple effects\n" +
                                        "• Switch between different profiles for various racing scenarios\n" +
                                        "• Each profile remembers all your custom LED settings\n\n" +
                                        "Profile Management:\n" +
                                        "• Save: Overwrites the current profile with your changes or create a copy with a different name\n" +
                                        "• New: Creates a blank profile to start fresh\n" +
                                        "• Delete: Deletes current profile\n\n" +
                                        "LED BRIGHTNESS\n\n" +
                                        "• Master brightness control for all LEDs (0-100%)\n" +
                                        "• Does not change individual effect colors, only brightness\n\n" +
                                        "EFFECT LIST\n\n" +
                                        "Editing Effects:\n" +
                                        "• Open a effect to edit it\n" +
                                        "• Press any led in the wheelimage to add or remove it\n\n" +
                                        "Adding Effects:\n" +
                                        "• Use 'Add Effect...' dropdown to create new LED effects\n" +
                                        "• Breathing Effect: Smooth fade in/out animation\n" +
                                        "• Static Effect: Solid color when conditions are met\n" +
                                        "• Sequential Effect: LEDs light up in sequence\n" +
                                        "• Wave Effect: Rolling wave pattern across LEDs\n\n" +
                                        "Effect Priority:\n" +
                                        "• Drag and drop effects to change their order\n" +
                                        "• Higher position in list = higher priority\n" +
                                        "• When multiple conditions are true, the highest priority effect is displayed\n" +
                                        "• Keep 'always-on' functions at the bottom of the list to prevent other functions from being hidden.\n\n" +
                                        "Effect Management:\n" +
                                        "• Drag any effect to the trash bin at the bottom to delete it\n" +
                                        "• Each effect can be individually configured and enabled/disabled\n" +
                                        "• Combine multiple effects for sophisticated LED patterns\n\n" +
                                        "TEST ALL LEDS\n\n" +
                                        "• Click 'Test all LEDs >' to open the LED testing interface\n" +
                                        "• Simulate racing conditions to preview your LED profile\n" +
                                        "• Test RPM, flags, warnings, and other triggers\n" +
                                        "• Verify your effects work correctly before racing\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for DDU_support. It shows the title "DDU5 Support", the same title that
                // DDU10_support shows, and the common support body.
                case "DDU_support":
                    popupTitle.Text = "DDU5 Support";
                    helpTextBlock.Text = "Product Support Help\n\n" +
                                        "SUPPORT RESOURCES\n\n" +
                                        "Owner's Manual:\n" +
                                        "• Opens the complete product manual in your web browser\n" +
                                        "• Contains detailed setup instructions and troubleshooting guides\n" +
                                        "• Includes technical specifications and safety information\n" +
                                        "• Reference for advanced configuration and maintenance\n\n" +
                                        "Downloads:\n" +
                                        "• Access to latest firmware updates and software releases\n\n" +
                                        "Contact us:\n" +
                                        "• Direct access to technical support team\n" +
                                        "• Submit support tickets for technical issues\n" +
                                        "• Request assistance with product setup\n" +
                                        "• Get help with compatibility questions\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for DDU10_display. It shares the title "DDU display" with DDU_display but
                // adds Next Page and Previous Page sections, which the text says only act when a
                // multi-page dash is selected.
                case "DDU10_display":
                    popupTitle.Text = "DDU display";
                    // The opening dash, brightness and button assignment sections repeat the
                    // P911_display wording; the page navigation sections after them appear only in
                    // this body.
                    helpTextBlock.Text = "Display Settings Help\n\n" +
                                        "CURRENT DASH SETTINGS\n\n" +
                                        "Selected Dash:\n" +
                                        "• Click the 'Selected Dash' button to open the dash gallery\n" +
                                        "• Browse through all available dash designs  \n" +
                                        "• Select your preferred dash design\n\n" +
                                        "BRIGHTNESS\n\n" +
                                        "• Use the slider to adjust the screen brightness (0-100%)\n" +
                                        "• Adjust according to your environment and preference\n\n" +
                                        "CONTROLS\n\n" +
                                        "Button Assignment:\n" +
                                        "• Click any control button to assign joystick or keyboard input\n" +
                                        "• Press the desired button/key when prompted\n" +
                                        "• 'Press button to assign action' will guide you through the process\n\n" +
                                        "Available Functions:\n\n" +
                                        "Next Page:\n" +
                                        "• Browse to the next page if a multi-page dash is selected\n" +
                                        "• Cycles through available dash pages in sequence\n" +
                                        "• Only active when using multi-page dashboard layouts\n\n" +
                                        "Previous Page:\n" +
                                        "• Browse to the previous page if a multi-page dash is selected\n" +
                                        "• Cycles backward through available dash pages\n" +
                                        "• Only active when using multi-page dashboard layouts\n\n";

                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for DDU10_leds; it has the same title and body as DDU_leds.
                case "DDU10_leds":
                    popupTitle.Text = "DDU LEDs";
                    helpTextBlock.Text = "LED Settings Help\n\n" +
                                        "LED PROFILE\n\n" +
                                        "Profile Selection:\n" +
                                        "• Use the LED Profile dropdown to load any saved LED profile\n" +
                                        "• Profiles contain complete LED configurations with multiple effects\n" +
                                        "• Switch between different profiles for various racing scenarios\n" +
                                        "• Each profile remembers all your custom LED settings\n\n" +
                                        "Profile Management:\n" +
                                        "• Save: Overwrites the current profile with your changes or create a copy with a different name\n" +
                                        "• New: Creates a blank profile to start fresh\n" +
                                        "• Delete: Deletes current profile\n\n" +
                                        "LED BRIGHTNESS\n\n" +
                                        "• Master brightness control for all LEDs (0-100%)\n" +
                                        "• Does not change individual effect colors, only brightness\n\n" +
                                        "EFFECT LIST\n\n" +
                                        "Editing Effects:\n" +
                                        "• Open a effect to edit it\n" +
                                        "• Press any led in the wheelimage to add or remove it\n\n" +
                                        "Adding Effects:\n" +
                                        "• Use 'Add Effect...' dropdown to create new LED effects\n" +
                                        "• Breathing Effect: Smooth fade in/out animation\n" +
                                        "• Static Effect: Solid color when conditions are met\n" +
                                        "• Sequential Effect: LEDs light up in sequence\n" +
                                        "• Wave Effect: Rolling wave pattern across LEDs\n\n" +
                                        "Effect Priority:\n" +
                                        "• Drag and drop effects to change their order\n" +
                                        "• Higher position in list = higher priority\n" +
                                        "• When multiple conditions are true, the highest priority effect is displayed\n" +
                                        "• Keep 'always-on' functions at the bottom of the list to prevent other functions from being hidden.\n\n" +
                                        "Effect Management:\n" +
                                        "• Drag any effect to the trash bin at the bottom to delete it\n" +
                                        "• Each effect can be individually configured and enabled/disabled\n" +
                                        "• Combine multiple effects for sophisticated LED patterns\n\n" +
                                        "TEST ALL LEDS\n\n" +
                                        "• Click 'Test all LEDs >' to open the LED testing interface\n" +
                                        "• Simulate racing conditions to preview your LED profile\n" +
                                        "• Test RPM, flags, warnings, and other triggers\n" +
                                        "• Verify your effects work correctly before racing\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for DDU10_support; it has the same title and body as DDU_support.
                case "DDU10_support":
                    popupTitle.Text = "DDU5 Support";
                    helpTextBlock.Text = "Product Support Help\n\n" +
                                        "SUPPORT RESOURCES\n\n" +
                                        "Owner's Manual:\n" +
                                        "• Opens the complete product manual in your web browser\n" +
                                        "• Contains detailed setup instructions and troubleshooting guides\n" +
                                        "• Includes technical specifications and safety information\n" +
                                        "• Reference for advanced configuration and maintenance\n\n" +
                                        "Downloads:\n" +
                                        "• Access to latest firmware updates and software releases\n\n" +
                                        "Contact us:\n" +
                                        "• Direct access to technical support team\n" +
                                        "• Submit support tickets for technical issues\n" +
                                        "• Request assistance with product setup\n" +
                                        "• Get help with compatibility questions\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for Brows_leds, with the common LED body. Brows has only leds and support
                // keys in this switch, so no controller or display topic exists for it.
                case "Brows_leds":
                    popupTitle.Text = "Brows LEDs";
                    helpTextBlock.Text = "LED Settings Help\n\n" +
                                        "LED PROFILE\n\n" +
                                        "Profile Selection:\n" +
                                        "• Use the LED Profile dropdown to load any saved LED profile\n" +
                                        "• Profiles contain complete LED configurations with multiple effects\n" +
                                        "• Switch between different profiles for various racing scenarios\n" +
                                        "• Each profile remembers all your custom LED settings\n\n" +
                                        "Profile Management:\n" +
                                        "• Save: Overwrites the current profile with your changes or create a copy with a different name\n" +
                                        "• New: Creates a blank profile to start fresh\n" +
                                        "• Delete: Deletes current profile\n\n" +
                                        "LED BRIGHTNESS\n\n" +
                                        "• Master brightness control for all LEDs (0-100%)\n" +
                                        "• Does not change individual effect colors, only brightness\n\n" +
                                        "EFFECT LIST\n\n" +
                                        "Editing Effects:\n" +
                                        "• Open a effect to edit it\n" +
                                        "• Press any led in the wheelimage to add or remove it\n\n" +
                                        "Adding Effects:\n" +
                                        "• Use 'Add Effect...' dropdown to create new LED effects\n" +
                                        "• Breathing Effect: Smooth fade in/out animation\n" +
                                        "• Static Effect: Solid color when conditions are met\n" +
                                        "• Sequential Effect: LEDs light up in sequence\n" +
                                        "• Wave Effect: Rolling wave pattern across LEDs\n\n" +
                                        "Effect Priority:\n" +
                                        "• Drag and drop effects to change their order\n" +
                                        "• Higher position in list = higher priority\n" +
                                        "• When multiple conditions are true, the highest priority effect is displayed\n" +
                                        "• Keep 'always-on' functions at the bottom of the list to prevent other functions from being hidden.\n\n" +
                                        "Effect Management:\n" +
                                        "• Drag any effect to the trash bin at the bottom to delete it\n" +
                                        "• Each effect can be individually configured and enabled/disabled\n" +
                                        "• Combine multiple effects for sophisticated LED patterns\n\n" +
                                        "TEST ALL LEDS\n\n" +
                                        "• Click 'Test all LEDs >' to open the LED testing interface\n" +
                                        "• Simulate racing conditions to preview your LED profile\n" +
                                        "• Test RPM, flags, warnings, and other triggers\n" +
                                        "• Verify your effects work correctly before racing\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for Brows_support; it uses the common support body.
                case "Brows_support":
                    popupTitle.Text = "Brows Support";
                    helpTextBlock.Text = "Product Support Help\n\n" +
                                        "SUPPORT RESOURCES\n\n" +
                                        "Owner's Manual:\n" +
                                        "• Opens the complete product manual in your web browser\n" +
                                        "• Contains detailed setup instructions and troubleshooting guides\n" +
                                        "• Includes technical specifications and safety information\n" +
                                        "• Reference for advanced configuration and maintenance\n\n" +
                                        "Downloads:\n" +
                                        "• Access to latest firmware updates and software releases\n\n" +
                                        "Contact us:\n" +
                                        "• Direct access to technical support team\n" +
                                        "• Submit support tickets for technical issues\n" +
                                        "• Request assistance with product setup\n" +
                                        "• Get help with compatibility questions\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for FirmwareUpdate, the only key without a device prefix. Its text covers
                // per-component status dots, the update button and the instructions to keep the
                // device connected. _links still comes from the device argument, so the support
                // buttons can appear here too.
                case "FirmwareUpdate":
                    popupTitle.Text = "Firmware Update";
                    // Sections run from component status through the update process and the
                    // during-update instructions to troubleshooting and benefits; the text
                    // describes the update flow but this branch only displays it and starts
                    // nothing.
                    helpTextBlock.Text = "Firmware Update Help\n\n" +
                                        "FIRMWARE STATUS\n\n" +
                                        "Device Components:\n" +
                                        "• Your device may have one or more firmware components\n" +
                                        "• Each component has its own version number and update status\n" +
                                        "• Component names vary depending on your specific device model\n" +
                                        "• Green dot = up to date, blue dot = update available\n\n" +
                                        "UPDATING FIRMWARE\n\n" +
                                        "Automatic Update Process:\n" +
                                        "• Click 'Perform update' button when updates are available\n" +
                                        "• RaceDirector will automatically download and install required updates\n" +
                                        "• Updates are applied to all components that need them\n" +
                                        "• The process is fully automated - no manual intervention required\n\n" +
                                        "IMPORTANT SAFETY INSTRUCTIONS\n\n" +
                                        "During Update:\n" +
                                        "• Keep your device connected throughout the entire update process\n" +
                                        "• Do NOT disconnect the USB cable during firmware installation\n" +
                                        "• Do NOT close RaceDirector while updating\n" +
                                        "• There will be a windows explorer window visible, This is normal and part of the update process. You do not need to close this window.\n" +
                                        "• The update may take several minutes to complete\n" +
                                        "• Your device may temporarily disconnect and reconnect during the process\n\n" +
                                        "If Updating Fails:\n" +
                                        "• Check USB connection and try a different USB port\n" +
                                        "• Contact support if problems persist\n\n" +
                                        "BENEFITS OF UPDATING\n\n" +
                                        "• Improved device performance and stability\n" +
                                        "• New features and functionality\n" +
                                        "• Bug fixes and compatibility improvements\n" +
                                        "• Enhanced device capabilities\n" +
                                        "• Better integration with racing simulators\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for Pedals_controller: pedal profiles, preset curves, five movable centre
                // dots for custom curves, outer dots for deadzones, calibration and the processed
                // output bar.
                case "Pedals_controller":
                    popupTitle.Text = "Pedal Settings";
                    // The body places the X axis as pedal travel and the Y axis as output, both 0
                    // to 100 percent, and says the outer dots move only vertically while the
                    // centre dots move both ways.
                    helpTextBlock.Text = "Pedal Controller Help\n\n" +
                                        "PEDAL PROFILE\n\n" +
                                        "Profile Management:\n" +
                                        "• Use the dropdown to select from saved pedal profiles\n" +
                                        "• Save: Overwrites the current profile with your changes or create a copy with a different name\n" +
                                        "• New profile: Creates a blank profile to start fresh\n" +
                                        "• Each profile stores complete clutch, brake and throttle curve settings\n\n" +
                                        "CURVE CUSTOMIZATION\n\n" +
                                        "Preset Curves:\n" +
                                        "• Linear: Straight line response (1:1 input to output ratio)\n" +
                                        "• Aggressive: More sensitive at the beginning of pedal travel\n" +
                                        "• Progressive: Less sensitive at the beginning, more at the end\n" +
                                        "• Click any preset button to apply that curve instantly\n\n" +
                                        "Custom Curve Points:\n" +
                                        "• Five center dots can be moved freely to create custom curves\n" +
                                        "• Drag dots horizontally and vertically to shape your response curve\n" +
                                        "• X-axis represents pedal travel (0-100%)\n" +
                                        "• Y-axis represents output signal (0-100%)\n" +
                                        "• Create curves that match your driving style and preferences\n\n" +
                                        "DEADZONE ADJUSTMENT\n\n" +
                                        "Outer Dots (Deadzone Control):\n" +
                                        "• First dot (left): Controls deadzone at the start of pedal travel\n" +
                                        "• Last dot (right): Controls deadzone at the end of pedal travel\n" +
                                        "• These dots can only be moved vertically\n" +
                                        "• Use to eliminate unwanted input at pedal extremes\n\n" +
                                        "CALIBRATION\n\n" +
                                        "Calibrate Button:\n" +
                                        "• Recalibrates the full range of pedal travel\n" +
                                        "• For brake pedal: Percentage shown refers to previous calibration values\n" +
                                        "• Recommended after initial setup or when pedal feel changes\n" +
                                        "• Ensures accurate detection of minimum and maximum pedal positions\n\n" +
                                        "PROGRESS BARS\n\n" +
                                        "Real-time Feedback:\n" +
                                        "• Blue bar shows processed output after curve and deadzone application\n" +
                                        "• Use these to test your curve adjustments in real-time\n" +
                                        "• Verify that your settings feel correct before racing\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for Pedals_support; it uses the common support body.
                case "Pedals_support":
                    popupTitle.Text = "Pedals Support";
                    helpTextBlock.Text = "Product Support Help\n\n" +
                                        "SUPPORT RESOURCES\n\n" +
                                        "Owner's Manual:\n" +
                                        "• Opens the complete product manual in your web browser\n" +
                                        "• Contains detailed setup instructions and troubleshooting guides\n" +
                                        "• Includes technical specifications and safety information\n" +
                                        "• Reference for advanced configuration and maintenance\n\n" +
                                        "Downloads:\n" +
                                        "• Access to latest firmware updates and software releases\n\n" +
                                        "Contact us:\n" +
                                        "• Direct access to technical support team\n" +
                                        "• Submit support tickets for technical issues\n" +
                                        "• Request assistance with product setup\n" +
                                        "• Get help with compatibility questions\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;
                    // Topic for Handbrake_controller. It adapts the pedal curve text to a lever,
                    // with three movable centre dots instead of five, and shows the title "Pedal
                    // Settings", which is also the Pedals_controller title.
                    case "Handbrake_controller":
                    popupTitle.Text = "Pedal Settings";
                    // Compared with the pedal body, the profile text says each profile stores the
                    // curve settings of one control, and the calibration text drops the
                    // pedal-specific wording.
                    helpTextBlock.Text = "Handbrake Controller Help\n\n" +
                                        "HANDBRAKE PROFILE\n\n" +
                                        "Profile Management:\n" +
                                        "• Use the dropdown to select from saved pedal profiles\n" +
                                        "• Save: Overwrites the current profile with your changes or create a copy with a different name\n" +
                                        "• New profile: Creates a blank profile to start fresh\n" +
                                        "• Each profile stores complete curve settings\n\n" +
                                        "CURVE CUSTOMIZATION\n\n" +
                                        "Preset Curves:\n" +
                                        "• Linear: Straight line response (1:1 input to output ratio)\n" +
                                        "• Aggressive: More sensitive at the beginning of pedal travel\n" +
                                        "• Progressive: Less sensitive at the beginning, more at the end\n" +
                                        "• Click any preset button to apply that curve instantly\n\n" +
                                        "Custom Curve Points:\n" +
                                        "• Three center dots can be moved freely to create custom curves\n" +
                                        "• Drag dots horizontally and vertically to shape your response curve\n" +
                                        "• X-axis represents pedal travel (0-100%)\n" +
                                        "• Y-axis represents output signal (0-100%)\n" +
                                        "• Create curves that match your driving style and preferences\n\n" +
                                        "DEADZONE ADJUSTMENT\n\n" +
                                        "Outer Dots (Deadzone Control):\n" +
                                        "• First dot (left): Controls deadzone at the start of ravel\n" +
                                        "• Last dot (right): Controls deadzone at the end of travel\n" +
                                        "• These dots can only be moved vertically\n" +
                                        "• Use to eliminate unwanted input at extremes\n\n" +
                                        "CALIBRATION\n\n" +
                                        "Calibrate Button:\n" +
                                        "• Recalibrates the full range of travel\n" +
                                        "• Percentage shown refers to previous calibration values\n" +
                                        "• Recommended after initial setup or when brake feel changes\n" +
                                        "• Ensures accurate detection of minimum and maximum lever positions\n\n" +
                                        "PROGRESS BARS\n\n" +
                                        "Real-time Feedback:\n" +
                                        "• Blue bar shows processed output after curve and deadzone application\n" +
                                        "• Use these to test your curve adjustments in real-time\n" +
                                        "• Verify that your settings feel correct before racing\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;

                // Topic for Handbrake_support; it uses the common support body and is the last
                // case, so any other key ends here with an empty body.
                case "Handbrake_support":
                    popupTitle.Text = "Handbrake Support";
                    helpTextBlock.Text = "Product Support Help\n\n" +
                                        "SUPPORT RESOURCES\n\n" +
                                        "Owner's Manual:\n" +
                                        "• Opens the complete product manual in your web browser\n" +
                                        "• Contains detailed setup instructions and troubleshooting guides\n" +
                                        "• Includes technical specifications and safety information\n" +
                                        "• Reference for advanced configuration and maintenance\n\n" +
                                        "Downloads:\n" +
                                        "• Access to latest firmware updates and software releases\n\n" +
                                        "Contact us:\n" +
                                        "• Direct access to technical support team\n" +
                                        "• Submit support tickets for technical issues\n" +
                                        "• Request assistance with product setup\n" +
                                        "• Get help with compatibility questions\n\n";
                    helpTextBlock.TextWrapping = TextWrapping.Wrap;
                    helpTextBlock.Style = (Style)FindResource("FontStyleDark");
                    HelpContent.Children.Add(helpTextBlock);

                    break;
            }

            // Set the popup owner and show it
            Owner = Application.Current.MainWindow;
            // Owner is assigned just before this call so that the SourceInitialized handler,
            // raised while ShowDialog creates the window handle, can copy the main window's
            // bounds. ShowDialog then blocks and disables the application's other windows until
            // modalHelp is closed, so OpenModal returns only after that.
            modalHelp.ShowDialog();
        }

        /// <summary>
        /// The ExecutedRoutedEventArgs parameter marks this as a routed command's Executed handler
        /// rather than a plain click handler. Closing modalHelp makes the blocked ShowDialog call
        /// in OpenModal return.
        /// </summary>
        private void CloseModal(object sender, ExecutedRoutedEventArgs e)
        {
            modalHelp.Close();
        }

        /// <summary>
        /// Opens the manual link of the device from the last OpenModal call. The null-conditional
        /// passes null when _links is null instead of throwing here, so how a missing link is
        /// handled is left to DeviceSupportLinks.Open.
        /// </summary>
        private void OpenManual_Click(object sender, RoutedEventArgs e)
            => DeviceSupportLinks.Open(_links?.Manual);

        /// <summary>
        /// Same pattern as the manual handler, passing the downloads entry of _links, or null when
        /// no links were found.
        /// </summary>
        private void OpenDownloads_Click(object sender, RoutedEventArgs e)
            => DeviceSupportLinks.Open(_links?.Downloads);

        /// <summary>
        /// Swaps the help window for a separate contact window built entirely in code. It does not
        /// read _links, so the contact text and the image button are the same whatever device the
        /// help was opened for.
        /// </summary>
        private void OpenContact_Click(object sender, RoutedEventArgs e)
        {
            // Closing the help window before building the new one means only the contact window is
            // left open on screen.
            modalHelp.Close();
            // A new Modals instance is created on every click, so no state carries over from an
            // earlier contact window.
            Modals contactModal = new Modals();
            contactModal.popupTitle.Text = "Contact information";
            // Collapses the Modals window's own button; the contact content supplies its own image
            // button below instead.
            contactModal.button.Visibility = Visibility.Collapsed;
            // The style comes from Application.Current.FindResource rather than from this window,
            // so the lookup does not depend on this window's resources, which is fitting because
            // the block is placed in another window; it still throws if FontStyleDark is missing.
            TextBlock contactTextBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = "For official support please send an email to support@racingsupport.example.\n\nYou can also join our community at the AlnoNor Discord. Here you can find a lot of info, guides and other users. Press the button below to join this community\n\n",
                Style = (Style)Application.Current.FindResource("FontStyleDark")
            };

            // The button shows only an image, 100 device-independent units high, with transparent
            // background, zero border thickness and a transparent hover border, so just the
            // picture appears, with no button frame around it. The image is loaded from a relative
            // asset path.
            Wpf.Ui.Controls.Button discordButton = new Wpf.Ui.Controls.Button
            {
                Content = new System.Windows.Controls.Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/Assets/discord.png", System.UriKind.Relative))
                },
                Height = 100,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0),
                MouseOverBorderBrush = System.Windows.Media.Brushes.Transparent
            };
            // The lambda parameters are named apart from the enclosing sender and e. A click opens
            // the community link through the same DeviceSupportLinks.Open used for the manual and
            // downloads.
            discordButton.Click += (buttonSender, args) => DeviceSupportLinks.Open("https://racingsupport.example/discord");

            // Children are added text first and button second, so the text comes before the button
            // in popupContent's layout.
            contactModal.popupContent.Children.Add(contactTextBlock);
            contactModal.popupContent.Children.Add(discordButton);
            // Shows the contact window. Its title, text and button were all set above, before this
            // call, and OpenModal here takes no arguments.
            contactModal.OpenModal();
        }
    }
}
