/*
 * These tests drive an S/MIME options dialog from timer ticks on a separate STA thread. Drive
 * opens the dialog through a callback and queues steps, each run on its own WinForms timer tick,
 * so a step can act on whichever form is on top, including a certificate list that the dialog
 * opens modally. Find looks up controls by name, newest form first. Pick chooses a certificate in
 * that list by its bracketed email. Emails turns certificate lists into addresses for comparison.
 * A failing step closes every open form so the thread ends, and its exception is rethrown on the
 * test thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Briderix.PowerTCP.Mail;
using Xunit;

namespace Briderix.Tests.Mail
{
    /// <summary>
    /// Drives the S/MIME options dialog under Xvfb: each step runs on a timer tick in the dialog's own
    /// message loop (and in the loop of a certificate list it opens).
    /// </summary>
    public class SMimeFormTests
    {
        [Fact]
        public void ExampleReadsBackTheChoices()
        {
            // Program.Main reports the dialog's results on the console, so output is redirected
            // into a StringWriter and read back.
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // Program.Main is the show callback and opens the dialog itself. The five steps
                // tick the two boxes, choose the methods and click OK. After that the program
                // prints what it reads back.
                Drive(Program.Main,
                    () => Find<CheckBox>("chkSign").Checked = true,
                    () => Find<CheckBox>("chkEncrypt").Checked = true,
                    () => Find<ComboBox>("cboSignMethod").SelectedItem = SigningMethod.DSA,
                    () => Find<ComboBox>("cboEncryptMethod").SelectedItem = EncryptingMethod.RC2,
                    () => Find<Button>("cmdOK").PerformClick());
            }
            finally
            {
                // The real console is restored in finally, so a failing step does not leave later
                // tests writing into this buffer.
                Console.SetOut(console);
            }
            // Carriage returns are stripped so the comparison holds for both line-ending styles.
            // No step picks a certificate, so the SignCert and EncryptCert lines reflect what
            // Program.Main itself hands to the dialog.
            Assert.Equal("UseSMime: True\nEncodingMethod: SignEncrypted\nSignMethod: DSA\nEncryptMethod: RC2\n" +
                "SignCert: signer@example.com\nEncryptCert: one@example.com\nEncryptCert: two@example.com\n",
                output.ToString().Replace("\r", ""));
        }

        [Fact]
        public void ContextMenusPickAndDropCertificates()
        {
            // Each certificate has a distinct email, so Pick can tell them apart by the bracketed
            // address in the list entries.
            X509Certificate2[] certificates = {
                Program.MakeCertificate("Menu Signer", "menu.signer@example.com"),
                Program.MakeCertificate("Menu One", "menu.one@example.com"),
                Program.MakeCertificate("Menu Two", "menu.two@example.com") };
            // The certificates go into the current user's "Mail" store, opened read-write, so that
            // the certificate list opened from the context menus offers them.
            X509Store store = new X509Store("Mail", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.AddRange(new X509Certificate2Collection(certificates));
            try
            {
                // The form is captured by the step closures so they can read SignCert and
                // EncryptCerts. It is assigned on the STA thread before ShowDialog blocks there,
                // so it is set before the first tick.
                SMimeForm form = null;
                Drive(() =>
                    {
                        // The form starts with no signing certificate and an empty recipient list,
                        // so every certificate seen later was added through the menus.
                        form = new SMimeForm(true, EncodingMethod.SignEncrypted, SigningMethod.RSA, null,
                            EncryptingMethod.DES, new ArrayList());
                        form.ShowDialog();
                    },
                    () => Find<TextBox>("txtCertificate").ContextMenu.MenuItems[0].PerformClick(),
                    () => Pick("menu.signer@example.com"),
                    () =>
                    {
                        Assert.Equal("menu.signer@example.com", Find<TextBox>("txtCertificate").Text);
                        Assert.Equal("menu.signer@example.com", form.SignCert.EmailAddress);
                        // The second item of the signing box's menu drops the signing certificate.
                        // The assertions that follow check that SignCert becomes null and the text
                        // returns to its prompt.
                        Find<TextBox>("txtCertificate").ContextMenu.MenuItems[1].PerformClick();
                        Assert.Null(form.SignCert);
                        Assert.Equal("Right click to select a certificate.", Find<TextBox>("txtCertificate").Text);
                    },
                    () => Find<ListBox>("lstEncryptCertificates").ContextMenu.MenuItems[0].PerformClick(),
                    () => Pick("menu.one@example.com"),
                    () => Find<ListBox>("lstEncryptCertificates").ContextMenu.MenuItems[0].PerformClick(),
                    () => Pick("menu.two@example.com"),
                    () =>
                    {
                        ListBox recipients = Find<ListBox>("lstEncryptCertificates");
                        // Recipients keep the order in which they were picked.
                        Assert.Equal(new[] { "menu.one@example.com", "menu.two@example.com" }, Emails(form.EncryptCerts));
                        recipients.SelectedIndex = 0;
                        // With entry 0 selected, the second menu item removes only that recipient.
                        // The remaining one moves to index 0 both in EncryptCerts and in the list
                        // box.
                        recipients.ContextMenu.MenuItems[1].PerformClick();
                        Assert.Equal(new[] { "menu.two@example.com" }, Emails(form.EncryptCerts));
                        Assert.Equal("menu.two@example.com", recipients.Items[0]);
                        // The third menu item empties both the recipient list and the list box,
                        // whatever is selected.
                        recipients.ContextMenu.MenuItems[2].PerformClick();
                        Assert.Empty(form.EncryptCerts);
                        Assert.Empty(recipients.Items);
                    },
                    () => Find<Button>("cmdOK").PerformClick());
            }
            finally
            {
                store.RemoveRange(new X509Certificate2Collection(certificates));
                store.Close();
            }
        }

        [Fact]
        public void DetachedSignatureTurnsEncryptionOff()
        {
            SMimeForm form = null;
            Drive(() =>
                {
                    form = new SMimeForm(true, EncodingMethod.SignEncrypted, SigningMethod.RSA, null,
                        EncryptingMethod.DES, new ArrayList());
                    form.ShowDialog();
                },
                () =>
                {
                    Assert.True(Find<CheckBox>("chkEncrypt").Enabled);
                    // Checking the detached-signature box disables the encryption box and its
                    // panel. It also switches EncodingMethod to SignDetached, even though the form
                    // was built with SignEncrypted.
                    Find<CheckBox>("chkSignDetached").Checked = true;
                    Assert.False(Find<CheckBox>("chkEncrypt").Enabled);
                    Assert.False(Find<Panel>("pnlEncrypt").Enabled);
                    Assert.Equal(EncodingMethod.SignDetached, form.EncodingMethod);
                },
                () => Find<Button>("cmdOK").PerformClick());
            // DialogResult is read after Drive returns, when the dialog has closed through OK.
            Assert.Equal(DialogResult.OK, form.DialogResult);

            Drive(() =>
                {
                    // With false as the first argument, both boxes start unchecked and UseSMime
                    // reads false, even though an encoding, methods and a list are still passed.
                    form = new SMimeForm(false, EncodingMethod.SignEncrypted, SigningMethod.RSA, null,
                        EncryptingMethod.DES, new ArrayList());
                    form.ShowDialog();
                },
                () =>
                {
                    Assert.False(Find<CheckBox>("chkSign").Checked);
                    Assert.False(Find<CheckBox>("chkEncrypt").Checked);
                    Assert.False(form.UseSMime);
                },
                () => Find<Button>("cmdCancel").PerformClick());
        }

        /// <summary>
        /// In the open certificate list, selects the entry of email and clicks OK (which waits for a pick).
        /// </summary>
        static void Pick(string email)
        {
            ListBox list = Find<ListBox>("lstCertificates");
            // The list's OK button must be disabled before anything is selected.
            Assert.False(Find<Button>("cmdOK").Enabled);
            int index = -1;
            // The loop stops at the first entry containing "<email>". If none matches, index stays
            // -1 and setting SelectedIndex to -1 leaves nothing selected.
            for (int i = 0; i < list.Items.Count && index < 0; i++)
                if (((string)list.Items[i]).Contains("<" + email + ">"))
                    index = i;
            list.SelectedIndex = index;
            Find<Button>("cmdOK").PerformClick();
        }

        static string[] Emails(ArrayList certificates)
        {
            List<string> emails = new List<string>();
            // Each ArrayList item is cast to Certificate by the foreach. The order is kept so the
            // assertions compare sequences.
            foreach (Certificate certificate in certificates)
                emails.Add(certificate.EmailAddress);
            return emails.ToArray();
        }

        /// <summary>
        /// The control named name on the topmost open form.
        /// </summary>
        static T Find<T>(string name) where T : Control
        {
            // Forms are searched from the last opened backwards, so a modal certificate list wins
            // over the dialog under it. Both have a cmdOK. The recursive Find also reaches
            // controls nested inside panels.
            for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
            {
                Control[] found = Application.OpenForms[i].Controls.Find(name, true);
                if (found.Length > 0)
                    return (T)found[0];
            }
            throw new InvalidOperationException("no open form has " + name);
        }

        /// <summary>
        /// On an STA thread, runs show (which opens a dialog) while timers run the steps one per tick.
        /// Each step has its own timer, started before the step runs: a busy timer does not tick in the
        /// loop of a dialog that its step opens. A failed step closes the open forms; its exception is
        /// thrown here.
        /// </summary>
        static void Drive(Action show, params Action[] steps)
        {
            // failure is shared by the timer ticks and the thread body. The ?? operator keeps only
            // the first exception.
            Exception failure = null;
            Queue<Action> queue = new Queue<Action>(steps);
            Action next = null;
            next = () =>
            {
                if (queue.Count == 0)
                    return;
                // The timer is created on the STA thread, because a WinForms timer ticks in the
                // message loop of the thread that made it.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 100;
                timer.Tick += (sender, e) =>
                {
                    timer.Stop();
                    Action step = queue.Dequeue();
                    // Arming the next timer before the step runs lets the following step tick
                    // inside any modal loop this step opens. That tick comes at least 100 ms
                    // later.
                    next();
                    try
                    {
                        step();
                    }
                    catch (Exception exception)
                    {
                        failure = failure ?? exception;
                        // Clearing the queue stops further steps, so no timer is armed after the
                        // last one that already exists.
                        queue.Clear();
                        // Closing walks downward because each closed form leaves
                        // Application.OpenForms, which would shift higher indices.
                        for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
                            Application.OpenForms[i].Close();
                    }
                    timer.Dispose();
                };
                timer.Start();
            };
            Thread thread = new Thread(() =>
            {
                // The first timer is armed before show starts its dialog's message loop, where
                // that timer will tick.
                next();
                try
                {
                    show();
                }
                catch (Exception exception)
                {
                    failure = failure ?? exception;
                }
            });
            // A background thread does not keep the process alive if the dialog never closes. STA
            // is set because WinForms dialogs require it.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Join gives the whole sequence 60 seconds.
            Assert.True(thread.Join(60000), "the dialog did not close");
            // ExceptionDispatchInfo rethrows the step's exception with its original stack trace.
            if (failure != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
