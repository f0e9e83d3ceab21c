/*
 * These tests cover the MIB parser and code generator using TestMib. Parse feeds a string as ASCII
 * bytes into a fresh MibNodes, which holds nodes by name and by OID. The tests check the resolved
 * OIDs, usages, access, syntax and display hints, and imports that resolve across modules parsed
 * in either order. They also check Reset, nesting into a TreeView by OID, and the messages of a
 * syntax error. Finally, code is generated in three languages, and the C# output is compiled so
 * its Import can be compared with the parsed nodes.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Text;
using Microsoft.CSharp;
using QuateTec;
using Xunit;

namespace Briderix.Tests.Mib
{
    // One collection with the dialog tests, so that WinForms controls are made on one thread at a time.
    [Collection("Mib WinForms")]
    public class MibTests
    {
        /// <summary>
        /// A small module under enterprises: a scalar of a textual convention, a table with an index,
        /// and a notification.
        /// </summary>
        internal const string TestMib = @"TEST-MIB DEFINITIONS ::= BEGIN

IMPORTS
    MODULE-IDENTITY, OBJECT-TYPE, NOTIFICATION-TYPE, Integer32, enterprises
        FROM SNMPv2-SMI
    TEXTUAL-CONVENTION, DisplayString
        FROM SNMPv2-TC;

testMib MODULE-IDENTITY
    LAST-UPDATED ""202601010000Z""
    ORGANIZATION ""Test""
    CONTACT-INFO ""Test""
    DESCRIPTION ""A module for tests.""
    ::= { enterprises 99999 }

testObjects OBJECT IDENTIFIER ::= { testMib 1 }

TestState ::= TEXTUAL-CONVENTION
    DISPLAY-HINT ""d""
    STATUS current
    DESCRIPTION ""A state.""
    SYNTAX INTEGER { up(1), down(2) }

testState OBJECT-TYPE
    SYNTAX TestState
    MAX-ACCESS read-write
    STATUS current
    DESCRIPTION ""The state.""
    ::= { testObjects 1 }

testTable OBJECT-TYPE
    SYNTAX SEQUENCE OF TestEntry
    MAX-ACCESS not-accessible
    STATUS current
    DESCRIPTION ""A table.""
    ::= { testObjects 2 }

testEntry OBJECT-TYPE
    SYNTAX TestEntry
    MAX-ACCESS not-accessible
    STATUS current
    DESCRIPTION ""A row.""
    INDEX { testIndex }
    ::= { testTable 1 }

TestEntry ::= SEQUENCE {
    testIndex Integer32,
    testName DisplayString
}

testIndex OBJECT-TYPE
    SYNTAX Integer32 (1..100)
    MAX-ACCESS read-only
    STATUS current
    DESCRIPTION ""The index.""
    ::= { testEntry 1 }

testName OBJECT-TYPE
    SYNTAX DisplayString
    MAX-ACCESS read-only
    STATUS current
    DESCRIPTION ""The name.""
    ::= { testEntry 2 }

testEvent NOTIFICATION-TYPE
    OBJECTS { testState }
    STATUS current
    DESCRIPTION ""The state changed.""
    ::= { testMib 2 }

END
";

        internal static MibNodes Parse(string mib)
        {
            MibNodes nodes = new MibNodes();
            // Parse reads the whole stream into the same MibNodes, so several calls can add
            // modules to one set.
            nodes.Parse(new MemoryStream(Encoding.ASCII.GetBytes(mib)));
            return nodes;
        }

        [Fact]
        public void ParseModule()
        {
            MibNodes nodes = Parse(TestMib);
            MibNode state = nodes["testState"];
            // enterprises is 1.3.6.1.4.1, testMib adds 99999, testObjects adds 1, and testState
            // adds 1, giving 1.3.6.1.4.1.99999.1.1.
            Assert.Equal("1.3.6.1.4.1.99999.1.1", state.Oid);
            Assert.Equal(Usage.Object, state.Usage);
            Assert.Equal(Access.ReadWrite, state.Access);
            Assert.Equal(Status.Current, state.Status);
            // The syntax and display hint come from the TestState convention, not from the
            // convention's name.
            Assert.Equal("INTEGER { up(1), down(2) }", state.Syntax);
            Assert.Equal("d", state.DisplayHint);
            Assert.Equal(typeof(QuateTec.SimpleType.Integer), state.ValueType);
            Assert.Equal("TEST-MIB", state.Module);
            Assert.Equal(Usage.Table, nodes["testTable"].Usage);
            Assert.Equal(Usage.TableEntry, nodes["testEntry"].Usage);
            Assert.Equal("testIndex", nodes["testEntry"].Index);
            Assert.Equal(Usage.TableColumn, nodes["testName"].Usage);
            // testTable is testObjects.2, testEntry is .1 under it, and testName is column 2,
            // giving ...99999.1.2.1.2.
            Assert.Equal("1.3.6.1.4.1.99999.1.2.1.2", nodes["testName"].Oid);
            Assert.Equal(typeof(QuateTec.SimpleType.OctetString), nodes["testName"].ValueType);
            Assert.Equal(Access.ReadOnly, nodes["testIndex"].Access);
            Assert.Equal(Usage.Notification, nodes["testEvent"].Usage);
            Assert.Equal("1.3.6.1.4.1.99999.2", nodes["testEvent"].Oid);
            Assert.Equal("testState", nodes["testEvent"].Objects);
            // keyToMib maps the OID to the very node object held under the name.
            Assert.Same(state, nodes.keyToMib["1.3.6.1.4.1.99999.1.1"]);
            // A value of the convention's enumeration reads back by name.
            Variable variable = new Variable(state, "2");
            // The value "2" maps to the name down from the convention's enumeration up(1),
            // down(2).
            Assert.Equal("down", variable.ValueName);
            // A repeat count of zero is followed by the next octet's count instead of spinning.
            Assert.True(System.Threading.Tasks.Task.Run(() => new QuateTec.SimpleType.OctetString(new byte[] { 0, 1, 2 }).ToString("*1x:")).Wait(5000));
        }

        [Fact]
        public void ImportsResolveInAnyOrderAndResetForgets()
        {
            MibNodes nodes = new MibNodes();
            // OTHER-MIB's parent comes from TEST-MIB, parsed after it: the node waits until then.
            // brokenNode lacks its "{", so its definition names itself and never resolves.
            nodes.Parse(new MemoryStream(Encoding.ASCII.GetBytes("OTHER-MIB DEFINITIONS ::= BEGIN\nIMPORTS testObjects FROM TEST-MIB;\notherNode OBJECT IDENTIFIER ::= { testObjects 9 }\nbrokenNode OBJECT IDENTIFIER ::= testObjects 8 }\nEND\n")));
            Assert.False(nodes.ContainsKey("otherNode"));
            nodes.Parse(new MemoryStream(Encoding.ASCII.GetBytes(TestMib)));
            // testObjects resolves to 1.3.6.1.4.1.99999.1, and otherNode's 9 is appended to it.
            Assert.Equal("1.3.6.1.4.1.99999.1.9", nodes["otherNode"].Oid);
            Assert.Equal("OTHER-MIB", nodes["otherNode"].Module);
            Assert.False(nodes.ContainsKey("brokenNode"));

            // Reset drops every parsed node from both the name and the OID maps, but the base tree
            // keeps enterprises at 1.3.6.1.4.1.
            nodes.Reset();
            Assert.False(nodes.ContainsKey("otherNode"));
            Assert.False(nodes.keyToMib.ContainsKey("1.3.6.1.4.1.99999.1.1"));
            Assert.Equal("1.3.6.1.4.1", nodes["enterprises"].Oid);
        }

        [Fact]
        public void PopulateNestsByOid()
        {
            MibNodes nodes = Parse(TestMib);
            using (System.Windows.Forms.TreeView tree = new System.Windows.Forms.TreeView())
            {
                // The nodes are passed out of OID order. testEntry nests under testTable and
                // testName under testEntry, while testEvent stays a root because its parent
                // testMib is not passed.
                nodes.Populate(tree, new[] { nodes["testName"], nodes["testTable"], nodes["testEvent"], nodes["testEntry"] });
                Assert.Equal(new[] { "testTable", "testEvent" }, new[] { tree.Nodes[0].Text, tree.Nodes[1].Text });
                Assert.Equal("testName", tree.Nodes[0].Nodes[0].Nodes[0].Text);
                // Each tree node's Tag holds its MibNode.
                Assert.Same(nodes["testName"], tree.Nodes[0].Nodes[0].Nodes[0].Tag);
            }
        }

        [Fact]
        public void SyntaxErrorGivesParserReport()
        {
            // Assert.Throws requires exactly Exception, not a subtype. The outer message names the
            // module and line, and the inner message gives the line and the construct that failed.
            Exception error = Assert.Throws<Exception>(() => Parse("BAD-MIB DEFINITIONS ::= BEGIN\nbroken OBJECT IDENTIFIER ::= }\nEND\n"));
            Assert.Equal("Fatal parser error in BAD-MIB on line: 2", error.Message);
            Assert.Equal("2: Error parsing OBJECT IDENTIFIER", error.InnerException.Message);
        }

        [Fact]
        public void GenerateCode()
        {
            MibNodes nodes = Parse(TestMib);
            // Results are stored by enum value. The assertions read index 0 as C#, 1 as Visual
            // Basic and 2 as C++.
            string[] code = new string[3];
            foreach (Language language in new[] { Language.CSharp, Language.VisualBasic, Language.Cpp })
            {
                MemoryStream stream = new MemoryStream();
                nodes.GenerateCode(stream, language);
                code[(int)language] = Encoding.UTF8.GetString(stream.ToArray());
            }
            Assert.Contains("Public Class testEvent", code[1]);
            Assert.Contains("definitions.Add(New MibNode(Usage.Object, \"1.3.6.1.4.1.99999.1.1\", \"INTEGER { up(1), down(2) }\", Access.ReadWrite, Status.Current, \"The state.\", \"testState\", GetType(QuateTec.SimpleType.Integer)", code[1]);
            Assert.Contains("public ref class testEvent : public Trap2Message", code[2]);
            Assert.Contains("gcnew MibNode(Usage::TableColumn, \"1.3.6.1.4.1.99999.1.2.1.2\"", code[2]);

            // The C# source compiles against the library, and its Import gives the parsed nodes back.
            CompilerParameters parameters = new CompilerParameters(new[] { typeof(MibNodes).Assembly.Location, "System.dll" });
            parameters.GenerateInMemory = true;
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, code[0]);
            // CompilerResults.Errors also holds warnings, so the generated C# must compile without
            // any.
            Assert.Empty(results.Errors);
            MibNodes imported = new MibNodes();
            // Import is static, so it is invoked with a null target. It fills the MibNodes it is
            // given.
            results.CompiledAssembly.GetType("Mibs.Mib").GetMethod("Import").Invoke(null, new object[] { imported });
            Assert.Equal(nodes["testName"].ToString(), imported["testName"].ToString());
            Assert.Equal("d", imported["testState"].DisplayHint);
            // The generated trap class is built through a constructor taking a long, here 5.
            Trap2Message trap = (Trap2Message)Activator.CreateInstance(results.CompiledAssembly.GetType("Mibs.testEvent"), 5L);
            Assert.Equal("1.3.6.1.4.1.99999.2", trap.Oid);
            Assert.Equal("The state changed.", trap.Description);
        }
    }
}
