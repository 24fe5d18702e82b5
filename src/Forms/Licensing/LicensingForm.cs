/*
 * Builds a fixed-size dialog that shows licensing and trial state from Authenticator and TrialInfo
 * and lets the user start the trial or send an activation code. Each action is followed by
 * UpdateStatus, which recomputes the label text and which buttons are enabled, so the buttons
 * always match the current state. Continue closes the dialog with OK and Close closes it with
 * Cancel. Starting a trial that makes continuing possible closes the dialog with OK at once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CefSharpScraper.Licensing;
using Activator = CefSharpScraper.Licensing.Activator;

namespace CefSharpScraper.Forms.Licensing
{
    /// <summary>
    /// Shows the license or trial status, starts the trial and sends activation codes. Continue is
    /// enabled only while <see cref="Authenticator.CanContinue"/> holds.
    /// </summary>
    public class LicensingForm : Form
    {
        private readonly Label StatusLabel = new Label { Location = new Point(10, 10), Size = new Size(400, 40) };
        private readonly Button StartTrialButton = new Button { Text = "Start Trial", Location = new Point(10, 55), Width = 100 };
        private readonly TextBox CodeBox = new TextBox { Location = new Point(10, 95), Width = 290 };
        private readonly Button ActivateButton = new Button { Text = "Activate", Location = new Point(310, 94), Width = 100 };
        private readonly Button ContinueButton = new Button { Text = "Continue", Location = new Point(230, 135), DialogResult = DialogResult.OK };
        private readonly Button CloseButton = new Button { Text = "Close", Location = new Point(320, 135), DialogResult = DialogResult.Cancel };

        public LicensingForm()
        {
            Text = "License";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(420, 170);
            Controls.AddRange(new Control[] { StatusLabel, StartTrialButton, new Label { Text = "Activation code", Location = new Point(10, 78), AutoSize = true },
                CodeBox, ActivateButton, ContinueButton, CloseButton });
            // Makes Escape act like Close, so the dialog returns Cancel.
            CancelButton = CloseButton;
            StartTrialButton.Click += StartTrialButton_Click;
            ActivateButton.Click += ActivateButton_Click;
            // Runs in the constructor so the label and buttons are right before the dialog first
            // shows.
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            var trial = Authenticator.TrialInfo;
            // A license takes precedence over any trial state; otherwise the trial's status picks
            // the text. Days are rounded up, so a TimeLeft of 2.3 days reads "3 days left".
            StatusLabel.Text = Authenticator.Status == LicenseStatus.Licensed ? "This copy is licensed."
                : trial.Status == TrialInfo.TrialStatus.Active ? $"Trial: {Math.Ceiling(trial.TimeLeft.TotalDays)} days left."
                : trial.Status == TrialInfo.TrialStatus.Expired ? "The trial has expired. Enter an activation code to continue."
                : "Start the trial or enter an activation code.";
            // The trial can only be started once: not after it is active or expired, and not once
            // licensed.
            StartTrialButton.Enabled = Authenticator.Status != LicenseStatus.Licensed && trial.Status == TrialInfo.TrialStatus.Inactive;
            ContinueButton.Enabled = Authenticator.CanContinue();
        }

        private void StartTrialButton_Click(object sender, EventArgs e)
        {
            TrialManager.StartTrial();
            UpdateStatus();
            // Setting DialogResult on a modal form closes it, so a successful trial start skips
            // pressing Continue.
            if (Authenticator.CanContinue()) DialogResult = DialogResult.OK;
        }

        private void ActivateButton_Click(object sender, EventArgs e)
        {
            // Trim drops whitespace picked up when a code is pasted. A null mode means activation
            // failed, and the message then comes from Activator.ErrorMsg.
            var mode = Activator.TryToActivate(CodeBox.Text.Trim());
            MessageBox.Show(this, mode == null ? Activator.ErrorMsg : mode == ActivationMode.Extend ? "The license has been extended." : "The license has been activated.");
            // Refreshes after the message, so Continue may become enabled; the dialog stays open
            // until the user presses it.
            UpdateStatus();
        }
    }
}
