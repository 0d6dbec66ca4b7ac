/*
 * Shows the license agreement in a modal window and keeps the accept button disabled until the
 * reader reaches the end of the scrollable text, or until loading shows that the whole text fits
 * without scrolling. Accepting saves a record through the acceptance store and closes with a
 * dialog result of true. Declining asks for confirmation and closes with false. The
 * _hasScrolledToBottom flag links the load check, the scroll handler and the enabling method: it
 * is set once, the first time either path finds the end visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Licensing.Trial;

namespace HangarControl.Views.Licensing
{
    /// <summary>
    /// End-User License Agreement acceptance dialog
    /// Must be accepted before trial begins
    /// </summary>
    public partial class EulaAcceptanceDialog : Window
    {
        /// <summary>
        /// Created with the dialog and used only by the accept handler, so a failure to save shows
        /// up when Accept is clicked, not when the dialog opens.
        /// </summary>
        private readonly EulaAcceptanceStore _store = new();
        /// <summary>
        /// Starts false and is only ever set to true, in EnableAcceptButton. Once it is true, the
        /// scroll handler skips its offset test.
        /// </summary>
        private bool _hasScrolledToBottom = false;

        /// <summary>
        /// InitializeComponent has to run first so that the named XAML elements exist before
        /// LoadEulaText writes to the text block. The initial scroll check waits for Loaded because
        /// ScrollableHeight is only correct after measure and arrange. Read in the constructor, it
        /// would still be 0, and the button would be enabled before the reader saw anything.
        /// </summary>
        public EulaAcceptanceDialog()
        {
            InitializeComponent();
            LoadEulaText();

            // Check if we should enable accept button on load
            // (for very short content that doesn't need scrolling)
            Loaded += (s, e) =>
            {
                // Loaded can fire again if the window is reloaded, but EnableAcceptButton only
                // sets values that are already set, so a second call changes nothing.
                CheckInitialScrollPosition();
            };
        }

        /// <summary>
        /// The text is set once, during construction. Nothing else writes to EulaTextBlock, so the
        /// scroll checks always measure this same content.
        /// </summary>
        private void LoadEulaText()
        {
            // EULA text is loaded from the string below
            EulaTextBlock.Text = GetEulaText();
        }

        /// <summary>
        /// Check if scroll viewer needs scrolling at all
        /// </summary>
        private void CheckInitialScrollPosition()
        {
            // ScrollableHeight is the extent height minus the viewport height. For example, an
            // extent of 480 in a viewport of 480 gives 0, which enables the button right away.
            // With an extent of 2000, the value is positive, nothing happens here, and only the
            // scroll handler can enable the button.
            if (EulaScrollViewer.ScrollableHeight == 0)
            {
                // No scrolling needed = all content visible
                EnableAcceptButton();
            }
        }

        /// <summary>
        /// ScrollChanged also fires when the extent or viewport size changes, not only when the
        /// offset moves. Making the window tall enough to show the rest of the text can therefore
        /// pass the end test and enable the button without any scrolling.
        /// </summary>
        private void EulaScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // This skips the cast and comparison on every later scroll event once the button is
            // enabled. Removing it would only repeat the enabling step, which has no extra effect.
            if (_hasScrolledToBottom)
                return; // Already enabled, no need to check again

            // The handler needs its sender to be a ScrollViewer. Attaching it to any other element
            // would throw an InvalidCastException at this cast.
            var scrollViewer = (ScrollViewer)sender;

            // Check if scrolled to bottom (with 10px threshold)
            if (scrollViewer.VerticalOffset >= (scrollViewer.ScrollableHeight - 10))
            {
                // The test allows a 10-pixel margin short of the true end. For example, with
                // ScrollableHeight 1500 the limit is 1490: an offset of 1492 enables the button,
                // and 1485 does not. If ScrollableHeight is under 10, the limit is negative, so
                // even an offset of 0 passes.
                EnableAcceptButton();
            }
        }

        /// <summary>
        /// This is the only place that unlocks acceptance, and both the load check and the scroll
        /// handler call it. Nothing here disables the button again, so the unlock lasts for the
        /// life of the dialog.
        /// </summary>
        private void EnableAcceptButton()
        {
            // Setting the flag here, rather than in each caller, means both paths stop further
            // scroll checks the same way.
            _hasScrolledToBottom = true;
            AcceptButton.IsEnabled = true;
            // Collapsed, unlike Hidden, also removes the indicator from layout, so it no longer
            // takes space once the reader has reached the end.
            ScrollIndicator.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The acceptance is saved before DialogResult is set. If saving throws, the dialog stays
        /// open with Accept still enabled, and the user can try again or decline.
        /// </summary>
        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Record acceptance
                _store.SaveAcceptance();

                // Close dialog with success
                DialogResult = true;
                // Setting DialogResult is only valid when the window was opened with ShowDialog.
                // Otherwise WPF throws an InvalidOperationException, which the catch below would
                // report as a save failure.
                Close();
            }
            catch (Exception ex)
            {
                // The message box is owned by this dialog, so it stays in front of it. After it is
                // dismissed, the dialog is still open and its DialogResult is still unset.
                MessageBox.Show(
                    this,
                    $"Failed to save EULA acceptance: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Declining needs a second, explicit Yes. Choosing No leaves the dialog open, with the
        /// button state and scroll flag unchanged.
        /// </summary>
        private void DeclineButton_Click(object sender, RoutedEventArgs e)
        {
            // The Warning icon and YesNo buttons mean only the Yes result, checked below, ends the
            // dialog. Any other result, such as No, does nothing.
            var result = MessageBox.Show(
                this,
                "If you decline the license agreement, HangarControl will close.\n\n" +
                "Are you sure you want to decline?",
                "Confirm Decline",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // The false result tells the code that opened the dialog that the agreement was
                // refused, as opposed to true from AcceptButton_Click.
                DialogResult = false;
                Close();
            }
        }

        /// <summary>
        /// The text is a verbatim string, so the line breaks are kept as they appear, and each
        /// doubled quote becomes one quote character.
        /// </summary>
        private string GetEulaText()
        {
            // Assigned to TextBlock.Text, the heading and bold markers are shown as literal
            // characters, because Text applies no formatting. Its length decides whether the load
            // check or the scroll handler enables the button.
            return @"# END-USER LICENSE AGREEMENT FOR HANGARCONTROL

**IMPORTANT - READ CAREFULLY BEFORE INSTALLING OR USING THIS SOFTWARE**

This End-User License Agreement (""Agreement"" or ""EULA"") is a legal agreement between you (either an individual or a single legal entity, referred to as ""Licensee"", ""you"", or ""your"") and NortaLin (""Licensor"", ""we"", ""us"", or ""our"") for the HangarControl software product, which includes computer software and may include associated media, printed materials, and ""online"" or electronic documentation (collectively, the ""Software"").

**BY INSTALLING, COPYING, DOWNLOADING, ACCESSING, OR OTHERWISE USING THE SOFTWARE, YOU AGREE TO BE BOUND BY THE TERMS OF THIS AGREEMENT. IF YOU DO NOT AGREE TO THE TERMS OF THIS AGREEMENT, DO NOT INSTALL, COPY, DOWNLOAD, ACCESS, OR USE THE SOFTWARE, AND PROMPTLY RETURN OR DELETE ANY COPIES IN YOUR POSSESSION.**

---

## 1. DEFINITIONS

**1.1 ""Software""** means the HangarControl application, including all executable files, libraries, configuration files, documentation, updates, patches, modifications, and any related materials provided by Licensor.

**1.2 ""Trial Version""** means a time-limited, evaluation version of the Software that operates with full or limited functionality for a specified trial period.

**1.3 ""Licensed Version""** means the Software activated with a valid License Key for use beyond the Trial Period.

**1.4 ""License Key""** means the unique alphanumeric code or token provided by Licensor to activate the Licensed Version.

**1.5 ""Device""** means a single computer or device on which the Software is installed or used.

**1.6 ""Supported Hardware""** means flight simulation hardware and peripherals including but not limited to Stream Deck devices, WinWing FCU/EFIS panels, MIDI controllers, HID devices, and DirectInput controllers.

**1.7 ""Third-Party Software""** means Microsoft Flight Simulator, SimConnect SDK, PMDG aircraft add-ons, and any other third-party applications, libraries, or services with which the Software integrates.

**1.8 ""Updates""** means bug fixes, patches, minor enhancements, or maintenance releases provided by Licensor.

**1.9 ""Documentation""** means all user guides, technical documentation, help files, and online resources provided with or for the Software.

---

## 2. GRANT OF LICENSE

**2.1 License Grant.** Subject to your compliance with all terms and conditions of this Agreement, Licensor grants you a limited, non-exclusive, non-transferable, non-sublicensable, revocable license to:

- **(a)** Install and use the Trial Version on one Device for evaluation purposes during the Trial Period;
- **(b)** Install and use the Licensed Version on the number of Devices specified in your license purchase, solely for your personal, non-commercial use in connection with flight simulation activities; and
- **(c)** Make one backup copy of the Software for archival purposes only.

**2.2 Trial Version.** The Trial Version is provided for evaluation purposes only. You may use the Trial Version for a period of five (5) days from first installation (""Trial Period""). Upon expiration of the Trial Period, you must either:

- **(a)** Purchase a License Key and activate the Licensed Version; or
- **(b)** Cease all use of the Software and uninstall it from all Devices.

The Trial Period may be tracked through device fingerprinting and other technical measures. Attempts to circumvent, reset, or extend the Trial Period through any means, including but not limited to reinstallation, system modification, virtual machines, or device fingerprint manipulation, constitute a material breach of this Agreement.

**2.3 Single Device License.** Unless otherwise specified in your purchase, each License Key authorizes installation and use on one (1) Device only. The Software may use device fingerprinting to enforce this restriction.

---

## 3. LICENSE RESTRICTIONS

You may NOT:

**3.1** Distribute, rent, lease, lend, sell, sublicense, assign, or otherwise transfer the Software or any License Key to any third party;

**3.2** Copy the Software except as expressly permitted in Section 2.1(c);

**3.3** Modify, adapt, translate, reverse engineer, decompile, disassemble, or create derivative works based on the Software, except to the extent expressly permitted by applicable law notwithstanding this restriction;

**3.4** Remove, obscure, or alter any copyright, trademark, or other proprietary rights notices from the Software or Documentation;

**3.5** Use the Software for any commercial purpose, including but not limited to providing services to third parties, unless you have obtained a separate commercial license from Licensor;

**3.6** Circumvent, disable, or interfere with any security features, license validation mechanisms, device fingerprinting, or usage tracking implemented in the Software;

**3.7** Share, publish, or distribute your License Key to any third party or use a License Key not legitimately obtained from Licensor or an authorized reseller;

---

## 4. INTELLECTUAL PROPERTY RIGHTS

**4.1 Ownership.** The Software is licensed, not sold. Licensor retains all right, title, and interest in and to the Software, including all copyrights, patents, trade secrets, trademarks, and other intellectual property rights. This Agreement does not grant you any rights to Licensor's trademarks, service marks, or trade names.

**4.2 Reservation of Rights.** All rights not expressly granted to you in this Agreement are reserved by Licensor.

---

## 5. THIRD-PARTY SOFTWARE AND INTEGRATIONS

**5.1 Third-Party Dependencies.** The Software integrates with and depends upon Third-Party Software, including but not limited to Microsoft Flight Simulator and SimConnect SDK. You must separately obtain, install, and license all required Third-Party Software. Use of Third-Party Software is subject to the terms and conditions of the applicable third-party licenses.

---

## 6. HARDWARE COMPATIBILITY

**6.1 Supported Hardware Disclaimer.** While the Software is designed to work with Supported Hardware, Licensor makes no guarantee that the Software will be compatible with all hardware devices, configurations, drivers, firmware versions, or future hardware releases.

**6.2 Direct Hardware Communication.** The Software may communicate directly with hardware devices using low-level protocols including HID, MIDI, USB, and other interfaces. Licensor is not responsible for any hardware damage, malfunction, warranty voidance, or data loss resulting from use of the Software.

---

## 7. DATA COLLECTION AND PRIVACY

**7.1 Device Fingerprinting.** The Software creates a unique device identifier (a one-way hash that cannot be turned back into your hardware or account details) for license validation and enforcement. It is stored on your Device and sent to Licensor's license server when you start a trial, activate, or the Software checks your license or trial.

**7.2 License and Trial Information.** When the Software contacts Licensor's license server it also sends your Device's computer name, the Software's version, and the email address you entered in the Software, if any. The server records this together with the date and the IP address the request came from. Licensor uses this information only to manage licenses and trials and to provide support, such as finding and extending your trial, and does not sell it or use it for advertising.

**7.3 No Other Personal Information.** Licensor does not intentionally collect other personal information through the Software's operation. Crash reports and log files the Software sends to Licensor are used only to find and fix problems.

---

## 8. UPDATES AND MODIFICATIONS

**8.1 Updates.** Licensor may, but is not obligated to, provide Updates to the Software. Licensor reserves the right to modify, update, or discontinue any feature or functionality of the Software at any time without notice.

---

## 9. TERMINATION

**9.1 Termination by You.** You may terminate this Agreement at any time by uninstalling and destroying all copies of the Software in your possession or control.

**9.2 Termination by Licensor.** Licensor may terminate this Agreement immediately without notice if you breach any term of this Agreement.

**9.3 Effect of Termination.** Upon termination, all licenses granted under this Agreement immediately cease, and you must immediately cease all use of the Software and uninstall and destroy all copies.

---

## 10. NO WARRANTY / DISCLAIMER

**THE SOFTWARE IS PROVIDED ""AS IS"" WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED. TO THE MAXIMUM EXTENT PERMITTED BY APPLICABLE LAW, LICENSOR DISCLAIMS ALL WARRANTIES, INCLUDING BUT NOT LIMITED TO WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE, TITLE, NON-INFRINGEMENT, AND ANY WARRANTIES ARISING FROM COURSE OF DEALING OR USAGE OF TRADE.**

---

## 11. LIMITATION OF LIABILITY

**TO THE MAXIMUM EXTENT PERMITTED BY APPLICABLE LAW:**

**11.1 No Consequential Damages.** IN NO EVENT SHALL LICENSOR BE LIABLE FOR ANY INDIRECT, INCIDENTAL, SPECIAL, CONSEQUENTIAL, EXEMPLARY, OR PUNITIVE DAMAGES, INCLUDING BUT NOT LIMITED TO LOSS OF PROFITS, DATA, USE, BUSINESS INTERRUPTION, HARDWARE DAMAGE, OR COSTS OF PROCUREMENT OF SUBSTITUTE GOODS OR SERVICES.

**11.2 Cap on Liability.** LICENSOR'S TOTAL AGGREGATE LIABILITY ARISING OUT OF OR RELATED TO THIS AGREEMENT SHALL NOT EXCEED THE AMOUNT YOU PAID FOR THE LICENSE IN THE TWELVE (12) MONTHS PRECEDING THE EVENT GIVING RISE TO LIABILITY. IF YOU ACQUIRED THE SOFTWARE FREE OF CHARGE (INCLUDING TRIAL VERSION), LICENSOR'S TOTAL LIABILITY SHALL NOT EXCEED FIFTY DOLLARS (USD $50.00).

---

## 12. INDEMNIFICATION

You agree to indemnify, defend, and hold harmless Licensor from and against any and all claims, damages, losses, liabilities, costs, and expenses arising from your use or misuse of the Software, your violation of this Agreement, or your violation of any applicable laws or regulations.

---

## 13. GENERAL PROVISIONS

**13.1 Governing Law.** This Agreement shall be governed by and construed in accordance with the laws of the State of Arizona, United States of America, without regard to its conflict of laws principles. Any legal action or proceeding arising under this Agreement shall be brought exclusively in the state or federal courts located in Pima County, Arizona, and you consent to personal jurisdiction and venue therein.

**13.2 Entire Agreement.** This Agreement constitutes the entire agreement between you and Licensor regarding the Software and supersedes all prior or contemporaneous understandings, agreements, representations, and warranties, whether written or oral.

**13.3 Severability.** If any provision of this Agreement is held to be invalid, illegal, or unenforceable, the remaining provisions shall continue in full force and effect.

---

## 14. FLIGHT SIMULATION USE ONLY

**THE SOFTWARE IS DESIGNED AND LICENSED EXCLUSIVELY FOR RECREATIONAL FLIGHT SIMULATION PURPOSES. THE SOFTWARE IS NOT CERTIFIED, APPROVED, OR INTENDED FOR USE IN REAL AIRCRAFT, ACTUAL FLIGHT OPERATIONS, FLIGHT TRAINING FOR CERTIFICATION PURPOSES, OR ANY AVIATION-RELATED PROFESSIONAL OR COMMERCIAL PURPOSE. YOU MUST NOT RELY ON THE SOFTWARE FOR ANY REAL-WORLD NAVIGATION, FLIGHT OPERATIONS, OR AVIATION-RELATED DECISION MAKING.**

---

## 15. ACCEPTANCE

**BY CLICKING ""I ACCEPT,"" INSTALLING, DOWNLOADING, ACCESSING, OR USING THE SOFTWARE, YOU ACKNOWLEDGE THAT YOU HAVE READ THIS AGREEMENT, UNDERSTAND IT, AND AGREE TO BE BOUND BY ITS TERMS AND CONDITIONS.**

---

**END OF END-USER LICENSE AGREEMENT**

*This agreement was last updated: October 26, 2025*

Copyright © 2025 NortaLin. All rights reserved.";
        }
    }
}
