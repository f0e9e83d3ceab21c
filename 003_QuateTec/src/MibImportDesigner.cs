/*
 * Adds an "Import MIB Files" designer verb that drives MIB code generation from inside the IDE.
 * When the verb runs, it finds the loaded EnvDTE assembly, gets the DTE automation object from the
 * component's site, and reads the active document's path. That path picks C# or Visual Basic and a
 * default output file beside the document. After the import dialog closes, any generated files can
 * be copied into the project that holds the active document. Every IDE call is late-bound through
 * InvokeMember.
 */
using System;
using System.Reflection;
using System.ComponentModel.Design;
using System.Windows.Forms;
using QuateTec;

internal class MibImportDesigner : MibDesignerBase
{
    public MibImportDesigner()
    {
    }

    [System.Security.SecuritySafeCritical]
    public override void Initialize(System.ComponentModel.IComponent component)
    {
        // The verb is listed in the designer's verb menu, and choosing it calls OnImportMibFiles.
        DesignerVerb v = new DesignerVerb("Import MIB Files", new EventHandler(OnImportMibFiles));
        this.Verbs.Add(v);
        base.Initialize(component);
    }

    private void OnImportMibFiles(object sender, EventArgs e)
    {
        if (this.Component == null)
        {
            return;
        }
        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        string dteAssemblyName = string.Empty;
        // The comma in the prefix matches only the assembly named exactly EnvDTE. If none is
        // loaded, dteAssemblyName stays empty and the type name carries no assembly name.
        foreach (Assembly assembly in assemblies)
        {
            if (assembly.FullName.StartsWith("EnvDTE,"))
            {
                dteAssemblyName = assembly.FullName;
                break;
            }
        }
        string typeName = "EnvDTE.DTE, " + dteAssemblyName;
        Type dteType = System.Type.GetType(typeName);
        if (dteType == null)
        {
            throw new ApplicationException("Unable to GetType for '" + typeName + "'. Please use the included Mib Treeview sample to compile the Mib code file instead.");
        }
        object dte = this.Component.Site.GetService(dteType);
        if (dte != null)
        {
            MibImportDialog dialog = new MibImportDialog();
            BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty;
            // ActiveDocument and FullName are read by reflection, because dteType is only known at
            // run time.
            object activeDocument = dteType.InvokeMember("ActiveDocument", flags, null, dte, null);
            string fullName = (string)activeDocument.GetType().InvokeMember("FullName", BindingFlags.GetProperty, null, activeDocument, null);
            // The extension is taken from the last dot, so "C:\Proj\Form1.cs" gives ".cs". The
            // comparison is case-sensitive, so ".CS" reaches the error branch.
            int index = fullName.LastIndexOf('.');
            string extension = fullName.Substring(index);
            if (extension.CompareTo(".cs") == 0)
            {
                dialog.TargetLanguage = QuateTec.Language.CSharp;
            }
            else if (extension.CompareTo(".vb") == 0)
            {
                dialog.TargetLanguage = QuateTec.Language.VisualBasic;
            }
            else
            {
                MessageBox.Show("Unable to determine Language from current file: " + fullName, "Error");
                return;
            }
            // The directory keeps its trailing backslash, so "C:\Proj\Form1.cs" gives
            // "C:\Proj\Mib.cs". With no backslash, the default is a bare file name.
            index = fullName.LastIndexOf('\\');
            string directory;
            if (index != - 1)
            {
                directory = fullName.Substring(0, index + 1);
            }
            else
            {
                directory = string.Empty;
            }
            if (dialog.TargetLanguage == QuateTec.Language.CSharp)
            {
                dialog.InitialOutputDirectory = directory + "Mib.cs";
            }
            else
            {
                dialog.InitialOutputDirectory = directory + "Mib.vb";
            }
            // The dialog's return value is ignored; only generatedFiles decides what happens next.
            dialog.ShowDialog();
            // The dialog fills generatedFiles with generated file paths. An empty list means nothing was
            // produced, so no prompt is shown.
            if (dialog.generatedFiles.Count > 0)
            {
                if (MessageBox.Show("Add this new source file to your project?", "Add Source File", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    try
                    {
                        // This walks ActiveDocument.ProjectItem.ContainingProject.ProjectItems, so
                        // files join the active document's project. AddFromFileCopy copies each
                        // one into that project.
                        object projectItem = activeDocument.GetType().InvokeMember("ProjectItem", BindingFlags.GetProperty, null, activeDocument, null);
                        object project = projectItem.GetType().InvokeMember("ContainingProject", BindingFlags.GetProperty, null, projectItem, null);
                        object projectItems = project.GetType().InvokeMember("ProjectItems", BindingFlags.GetProperty, null, project, null);
                        foreach (string fileName in dialog.generatedFiles)
                        {
                            projectItems.GetType().InvokeMember("AddFromFileCopy", BindingFlags.InvokeMethod, null, projectItems, new object[] {
                                fileName
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions thrown inside a member called through InvokeMember arrive
                        // wrapped in TargetInvocationException, so the inner message is shown when
                        // there is one.
                        MessageBox.Show((ex.InnerException ?? ex).Message, "Error Adding File(s) to Project");
                    }
                }
            }
        }
    }
}
