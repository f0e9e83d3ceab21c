/*
 * These tests cover the MIB import dialog and its designer. Field reads the dialog's non-public
 * instance fields by reflection to reach its controls. One test writes the test MIB into a
 * temporary folder, compiles it into Visual Basic through the dialog, and checks the status list
 * and the written file. The other checks that the designer's verb fails with an explanatory
 * exception outside Visual Studio.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using QuateTec;
using Xunit;

namespace Briderix.Tests.Mib
{
    [Collection("Mib WinForms")]
    public class MibImportDialogTests
    {
        private static T Field<T>(object owner, string name)
        {
            // GetField returns null for an unknown name, so a wrong name fails here with a
            // NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        [Fact]
        public void DialogWritesCodeFile()
        {
            // A fresh folder per run keeps runs apart. It is deleted recursively in finally even
            // when an assertion fails.
            string folder = Path.Combine(Path.GetTempPath(), "mib-dialog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string mib = Path.Combine(folder, "TEST-MIB.mib");
                File.WriteAllText(mib, MibTests.TestMib);
                using (MibImportDialog dialog = new MibImportDialog())
                {
                    Assert.NotNull(dialog.Icon);
                    dialog.TargetLanguage = Language.VisualBasic;
                    // The initial output is given as a file path. The generated file lands in the
                    // same folder as Mib.vb, so the extension follows TargetLanguage.
                    dialog.InitialOutputDirectory = Path.Combine(folder, "Mib.txt");
                    // Show rather than ShowDialog returns at once, so the test can fill the list
                    // and click compile itself.
                    dialog.Show();
                    Field<ListBox>(dialog, "listMibs").Items.Add(mib);
                    Field<Button>(dialog, "btnCompile").PerformClick();

                    string output = Path.Combine(folder, "Mib.vb");
                    Assert.Equal(new object[] { output }, dialog.generatedFiles.ToArray());
                    ListBox status = Field<ListBox>(dialog, "listStatus");
                    Assert.Equal("Code Generation Complete", status.Items[status.Items.Count - 1]);
                    Assert.Contains("Public Class testEvent", File.ReadAllText(output));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DesignerVerbNeedsVisualStudio()
        {
            using (Manager manager = new Manager())
            using (ComponentDesigner designer = (ComponentDesigner)TypeDescriptor.CreateDesigner(manager, typeof(IDesigner)))
            {
                // Manager names MibImportDesigner as its designer.
                Assert.IsType<MibImportDesigner>(designer);
                // The designer must be initialized with the component before its Verbs are read.
                designer.Initialize(manager);
                DesignerVerb verb = designer.Verbs[0];
                Assert.Equal("Import MIB Files", verb.Text);
                // Outside Visual Studio no EnvDTE assembly is loaded, and the verb says to use the sample.
                ApplicationException error = Assert.Throws<ApplicationException>(() => verb.Invoke());
                Assert.StartsWith("Unable to GetType for 'EnvDTE.DTE, '.", error.Message);
            }
        }
    }
}
