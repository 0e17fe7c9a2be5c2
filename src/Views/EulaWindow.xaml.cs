/*
 * Shows a borderless license-agreement dialog, fills it with the embedded license text and reports
 * the user's choice to the caller. The Accept button is enabled only while the checkbox is ticked.
 * Each button sets Accepted and DialogResult to the same value before closing. Closing the window
 * any other way leaves Accepted false.
 */
using System.Windows;
using System.Windows.Input;

namespace GaldaRen.WPF.Views;

public partial class EulaWindow : Window
{
    public const int CurrentEulaVersion = 1;

    /// <summary>
    /// Only the two button handlers change this. It stays false unless Accept is clicked, and it
    /// can still be read after the window has closed.
    /// </summary>
    public bool Accepted { get; private set; }

    public EulaWindow()
    {
        InitializeComponent();
        GaldaRen.WPF.Helpers.WindowHelper.EnableRoundedCorners(this, false);
        // Must come after InitializeComponent, because EulaText only exists once the XAML has
        // loaded.
        EulaText.Text = LicenseBodyText;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException unless the left button is down, so this check
        // guards the call.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void AcceptCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // IsChecked is a bool?, so comparing it to true treats an indeterminate (null) state as
        // unchecked.
        AcceptButton.IsEnabled = AcceptCheckBox.IsChecked == true;
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        Accepted = true;
        // WPF allows DialogResult to be set only on a window opened with ShowDialog; on a modeless
        // window this line throws.
        DialogResult = true;
        Close();
    }

    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        Accepted = false;
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Inside this verbatim string, a doubled quote mark produces a single quote in the displayed
    /// text.
    /// </summary>
    private const string LicenseBodyText = @"GALDAREN END USER LICENSE AGREEMENT
Version 1.0  –  Effective date: 2025-01-01
════════════════════════════════════════════════════════════════

PLEASE READ THIS AGREEMENT CAREFULLY BEFORE USING THE SOFTWARE.

1. GRANT OF LICENSE
   GaldaRen grants you a non-exclusive, non-transferable, limited
   right to install and use the GaldaRen client application (""Software"")
   solely for your personal or internal business communications.

2. RESTRICTIONS
   You may not:
     a) distribute, sell, rent, lease, or sublicense the Software;
     b) reverse-engineer, decompile, or disassemble the Software
        except to the extent permitted by applicable law;
     c) use the Software to transmit unlawful, harassing, or abusive
        content;
     d) remove or alter any proprietary notices or labels.

3. INTELLECTUAL PROPERTY
   The Software and all copies thereof are proprietary to GaldaRen
   and title thereto remains with GaldaRen. All rights in the Software
   not specifically granted are reserved.

4. PRIVACY
   The Software connects to servers you configure. GaldaRen does not
   collect telemetry from client installations. Voice and chat data is
   transmitted only to the server you explicitly connect to.

5. DISCLAIMER OF WARRANTIES
   THE SOFTWARE IS PROVIDED ""AS IS"" WITHOUT WARRANTY OF ANY KIND,
   EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO WARRANTIES OF
   MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE, OR NON-
   INFRINGEMENT.

6. LIMITATION OF LIABILITY
   IN NO EVENT SHALL GALDAREN BE LIABLE FOR ANY INDIRECT, INCIDENTAL,
   SPECIAL, OR CONSEQUENTIAL DAMAGES ARISING OUT OF USE OR INABILITY
   TO USE THE SOFTWARE, EVEN IF ADVISED OF THE POSSIBILITY.

7. TERMINATION
   This license is effective until terminated. It terminates immediately
   if you fail to comply with any term. Upon termination, you must
   destroy all copies of the Software.

8. GOVERNING LAW
   This Agreement shall be governed by and construed in accordance
   with the laws of the applicable jurisdiction, without regard to
   its conflict-of-law provisions.

════════════════════════════════════════════════════════════════
By clicking ""Accept & Continue"" you acknowledge that you have read
this Agreement, understand it, and agree to be bound by its terms.";
}
