/*
 * Reads SNMP MIB module text line by line and turns its definitions into callbacks. One static
 * method, Parse, runs a word-level state machine and hands each finished OBJECT-TYPE,
 * NOTIFICATION-TYPE, TRAP-TYPE, OBJECT IDENTIFIER value, type assignment or textual convention,
 * group, import clause and module header to the matching handler delegate. Each line is padded
 * around braces, comment markers and ::= before it is split on spaces, so those tokens arrive as
 * separate words. A set of boolean flags and the current clause keyword decide which text buffer
 * each word is appended to. The buffers are emitted through the nested EventArgs classes and
 * cleared when a definition's terminator is read, with a null sender, in the order the definitions
 * end in the stream.
 */
using System.Windows.Forms;
using System.Collections.Generic;
using System;
using System.IO;
using QuateTec;

namespace MibParsing
{
    class MibParser
    {
        /// <summary>
        /// Each delegate type receives one completed definition. Parse calls them directly instead
        /// of raising events, and none of the calls is null-checked, so every handler passed in
        /// must be non-null once its construct appears in the input.
        /// </summary>
        internal delegate void ObjectTypeEventHandler(object sender, ObjectTypeEventArgs e);
        internal delegate void TrapTypeEventHandler(object sender, TrapTypeEventArgs e);
        internal delegate void NotificationTypeEventHandler(object sender, NotificationTypeEventArgs e);
        internal delegate void TextualConventionEventHandler(object sender, TextualConventionEventArgs e);
        internal delegate void ObjectIdentifierEventHandler(object sender, ObjectIdentifierEventArgs e);
        internal delegate void GroupEventHandler(object sender, GroupEventArgs e);
        internal delegate void ModuleEventHandler(object sender, ModuleEventArgs e);

        /// <summary>
        /// All parsing state lives in locals of the static Parse method, so an instance holds
        /// nothing.
        /// </summary>
        internal MibParser()
        {

        }

        /// <summary>
        /// Consumes the stream to its end in one call and keeps all state in locals, so separate
        /// calls share nothing. importHandler fires once per FROM clause and moduleHandler once per
        /// DEFINITIONS keyword; the other handlers fire when their definition's terminator is read.
        /// Any exception, including one thrown by a handler, is rethrown wrapped with the current
        /// module name and line number.
        /// </summary>
        internal static void Parse(Stream stream, ObjectTypeEventHandler objectTypeHandler, TrapTypeEventHandler trapTypeHandler,
            NotificationTypeEventHandler notificationTypeHandler, ObjectIdentifierEventHandler objectIdentifierHandler,
            TextualConventionEventHandler textualConventionHandler, GroupEventHandler groupHandler,
            ModuleEventHandler importHandler, ModuleEventHandler moduleHandler)
        {
            string[] words;
            string line = string.Empty;
            // Quoted fields such as DESCRIPTION, REFERENCE and UNITS are stored with their quote
            // marks, and this set cuts the quotes and spaces off their ends before they reach a
            // handler.
            char[] quoteTrimChars = new char[] { ' ', '"' };
            // Brace-delimited fields such as INDEX, AUGMENTS, DEFVAL and the ::= value keep their
            // outer braces in the buffers, and this set strips them; e.g. " { system 1" becomes
            // "system 1".
            char[] braceTrimChars = new char[] { ' ', '{', '}' };
            int lineNumber = 0, i, braceIndex, spaceIndex;
            // The in* flags pick which kind of definition the current word belongs to. The long
            // if/else chain below tests them in a fixed priority, so one branch handles each word.
            // inQuotes is not reset per line, so keywords inside a multi-line description are not
            // taken as clause starts.
            bool inComment = false, inModuleBraces = false, inObjectType = false, inTrapType = false,
                inImports = false, inMacro = false, inOidValue = false, inNotificationType = false,
                inTypeAssignment = false, inGroup = false, inQuotes = false, readingImportNames = true,
                awaitingBegin = false, syntaxComplete = false, readingModuleName = true;
            // Names collected between IMPORTS, or the previous FROM clause, and the next FROM. The
            // list is cleared after each import callback, which receives its own copy.
            List<string> importedNames = new List<string>();
            Access access;
            Status status;

            // Text buffers for the definition in progress. Words are appended with a trailing
            // space, trimmed when handed to a handler, and then reset to empty. previousWord holds
            // the last meaningful word, which becomes the definition name when a keyword such as
            // OBJECT-TYPE or ::= follows it.
            string
                name = string.Empty,
                syntax = string.Empty,
                accessText = string.Empty,
                statusText = string.Empty,
                units = string.Empty,
                defVal = string.Empty,
                reference = string.Empty,
                indexClause = string.Empty,
                augments = string.Empty,
                description = string.Empty,
                definition = string.Empty,
                enterprise = string.Empty,
                variables = string.Empty,
                objects = string.Empty,
                notifications = string.Empty,
                displayHint = string.Empty,
                moduleName = string.Empty,
                clause = string.Empty,
                oidDefinition = string.Empty,
                identityName = string.Empty,
                previousWord = string.Empty;
            // ReadLine returns null at the end of the stream, and that breaks the loop below.
            StreamReader reader = new StreamReader(stream);

            try
            {
                do
                {
                    // A -- comment with no closing -- ends at the line break, so comment state
                    // never carries over to the next line.
                    inComment = false;
                    line = reader.ReadLine();
                    ++lineNumber;
                    if (line == null)
                        break;
                    // Trimming happens before the padding, so padded tokens at the edges leave
                    // empty words. E.g. "{iso(1)}" becomes " { iso(1) } " and splits into "", "{",
                    // "iso(1)", "}", "". Empty words are dropped further down except during a type
                    // assignment.
                    line = line.Trim();
                    line = line.Replace("{", " { ");
                    line = line.Replace("}", " } ");
                    line = line.Replace("\t", " ");
                    line = line.Replace("--", " -- ");
                    line = line.Replace("::=", " ::= ");
                    // The comma split applies only when the line starts inside an IMPORTS list.
                    // Names on the IMPORTS line itself keep their commas, and ModuleEventArgs
                    // strips those later.
                    if (inImports)
                        words = line.Split(new char[] { ' ', ',' });
                    else
                        words = line.Split(new char[] { ' ' });

                    for (i = 0; i < words.Length; i++)
                    {
                        // A -- outside quotes toggles comment mode, so text between two -- markers
                        // on one line is ignored and the words after the second marker are read
                        // again.
                        if (words[i] == "--" && !inQuotes)
                            inComment = !inComment;
                        else if (readingModuleName)
                        {
                            // Before DEFINITIONS, and again after END, words are glued into
                            // moduleName with no separator. Text inside braces, such as an object
                            // identifier after the name, and comment text are skipped; e.g.
                            // "IF-MIB DEFINITIONS" yields "IF-MIB". These words still go through
                            // the checks below.
                            if (words[i] == "{")
                                inModuleBraces = true;
                            if ((!inModuleBraces && !inComment && words[i] != "DEFINITIONS"))
                                moduleName += words[i];
                            if (words[i] == "}")
                                inModuleBraces = false;
                        }

                        // syntaxComplete is raised by a type assignment whose syntax looked
                        // finished at the end of a line. The decision waits for the next non-empty
                        // word, so a value list that starts with { on the following line can still
                        // extend the syntax.
                        if (syntaxComplete)
                        {
                            if (words[i] == "")
                                continue;
                            syntaxComplete = false;
                            // Any word other than { ends the assignment and emits it as a textual
                            // convention; a plain assignment with no STATUS clause gets
                            // Status.Uninitialized. The word itself then falls through to the code
                            // below, where it may start the next definition.
                            if (words[i] != "{")
                            {
                                clause = string.Empty;
                                inTypeAssignment = false;
                                // STATUS text is matched to the Status enum ignoring case. Text
                                // that names no member gives Uninitialized instead of an error.
                                if (statusText != null && statusText.Length > 0)
                                    try { status = (Status)Enum.Parse(typeof(Status), statusText, true); }
                                    catch { status = Status.Uninitialized; }
                                else
                                    status = Status.Uninitialized;
                                textualConventionHandler(null, new TextualConventionEventArgs(name.Trim(), displayHint.Trim(quoteTrimChars), status, description.Trim(quoteTrimChars), syntax.Trim(), moduleName.Trim()));
                                // Only the fields a textual convention fills are reset. clause was
                                // cleared above, so the next definition starts with no pending
                                // keyword.
                                syntax = description = statusText = displayHint = reference = name = string.Empty;
                            }
                        }

                        if (!inComment)
                        {
                            // Empty words from the padding are dropped here, except during a type
                            // assignment. In that case they are passed on to its clause handling
                            // like any other word.
                            if (words[i] != string.Empty || inTypeAssignment)
                            {
                                //End
                                if (!inMacro && words[i] == "END" && !inQuotes)
                                {
                                    readingModuleName = true;
                                    moduleName = "";
                                }
                                else if (awaitingBegin && words[i] == "BEGIN")
                                {
                                    awaitingBegin = false;
                                    readingModuleName = false;
                                }
                                //Imports
                                else if (words[i] == "IMPORTS" && !inQuotes)
                                {
                                    // readingImportNames flips between collecting names and taking
                                    // the module name that follows each FROM.
                                    readingImportNames = true;
                                    inImports = true;
                                }
                                else if (words[i] == "MACRO" && !inQuotes)
                                    inMacro = true;
                                else if (inImports)
                                {
                                    // E.g. "IMPORTS a, b FROM X-MIB c FROM Y-MIB;" gives two
                                    // callbacks: [a, b] from X-MIB, then [c] from Y-MIB. The
                                    // semicolon on "Y-MIB;" then ends the list.
                                    if (readingImportNames)
                                    {
                                        // A word ending in ; that arrives while names are still
                                        // being read closes the list, and that word itself is not
                                        // recorded as a name.
                                        if (words[i].EndsWith(";"))
                                            inImports = false;
                                        else if (words[i] == "FROM")
                                            readingImportNames = false;
                                        else
                                            importedNames.Add(words[i]);
                                    }
                                    else
                                    {
                                        // ModuleEventArgs copies and trims the names, so clearing
                                        // the shared list afterwards does not change what the
                                        // handler received.
                                        importHandler(null, new ModuleEventArgs(importedNames, words[i], moduleName.Trim()));
                                        importedNames.Clear();
                                        if (words[i].EndsWith(";"))
                                            inImports = false;
                                        else
                                            readingImportNames = true;
                                    }
                                }
                                //Macro
                                else if (inMacro)
                                {
                                    // MODULE-IDENTITY and similar keywords are not checked for a
                                    // following MACRO, so a macro header may have set
                                    // identityName. Clearing it on every word of the body stops
                                    // that name from being read as an identity after the macro's
                                    // END.
                                    identityName = string.Empty;
                                    if (words[i] == "END")
                                        inMacro = false;
                                }
                                //Object Identifiers
                                else if (inOidValue)
                                {
                                    // Collects the brace value of an OID assignment, word by word,
                                    // after the name already held in oidDefinition. A word written
                                    // as (n) is glued to the previous word, so "iso (1)" is kept
                                    // as "iso(1)".
                                    if (words[i] != "}")
                                    {
                                        if (words[i].StartsWith("(") && words[i].EndsWith(")"))
                                            oidDefinition += words[i];
                                        else
                                            oidDefinition += " " + words[i];
                                    }
                                    else
                                    {
                                        // The name is everything before the first space, and the
                                        // definition is everything after the first {. E.g. "system
                                        // { mib-2 1" gives "system" and "mib-2 1". Failures while
                                        // building or delivering the result are rethrown with the
                                        // line number.
                                        spaceIndex = oidDefinition.IndexOf(" ");
                                        braceIndex = oidDefinition.IndexOf("{");
                                        try { objectIdentifierHandler(null, new ObjectIdentifierEventArgs(oidDefinition.Substring(0, spaceIndex), oidDefinition.Substring(braceIndex + 1).Trim(), moduleName.Trim())); }
                                        catch (Exception _ex) { throw new Exception(lineNumber.ToString() + ": Error parsing OBJECT IDENTIFIER", _ex); }
                                        oidDefinition = string.Empty;
                                        inOidValue = false;
                                    }
                                }
                                //Module identity, compliance, object identity, capabilities
                                else if (identityName != string.Empty)
                                {
                                    // Quote tracking lets a ::= inside DESCRIPTION or REVISION
                                    // text be skipped. A lone " toggles the state, a word starting
                                    // with a quote opens it and a word ending with one closes it,
                                    // so a one-word string like "x" opens and closes at once.
                                    if (words[i] == "\"")
                                        inQuotes = !inQuotes;
                                    else
                                    {
                                        if (words[i].StartsWith("\""))
                                            inQuotes = true;
                                        if (words[i].EndsWith("\""))
                                            inQuotes = false;
                                    }
                                    if (!inQuotes)
                                        if (words[i] == "::=")
                                        {
                                            oidDefinition = identityName;
                                            identityName = string.Empty;
                                            inOidValue = true;
                                        }
                                }
                                //OBJECT IDENTIFIER assignment
                                else if (oidDefinition != string.Empty)
                                {
                                    // After OBJECT IDENTIFIER, the next meaningful word must be
                                    // ::=. Any other word drops the pending name, so nothing is
                                    // reported for it.
                                    if (words[i] == "::=")
                                        inOidValue = true;
                                    else
                                        oidDefinition = string.Empty;
                                }
                                //OBJECT-TYPE and NOTIFICATION-TYPE
                                else if (inObjectType || inNotificationType)
                                {
                                    // A clause keyword outside quoted text switches the buffer
                                    // that the following words go to, until the next keyword. E.g.
                                    // "SYNTAX INTEGER MAX-ACCESS read-only" puts "INTEGER " in
                                    // syntax and "read-only " in accessText.
                                    if ((words[i] == "SYNTAX" || words[i] == "ACCESS" || words[i] == "MAX-ACCESS" || words[i] == "STATUS" || words[i] == "DESCRIPTION" || words[i] == "UNITS" || words[i] == "DEFVAL" || words[i] == "REFERENCE" || words[i] == "INDEX" || words[i] == "AUGMENTS" || words[i] == "OBJECTS" || words[i] == "::=") && !inQuotes)
                                        clause = words[i];
                                    else
                                        switch (clause)
                                        {
                                            case "SYNTAX":
                                                syntax = syntax + words[i] + " ";
                                                break;
                                            case "ACCESS":
                                            case "MAX-ACCESS":
                                                accessText = accessText + words[i] + " ";
                                                break;
                                            case "STATUS":
                                                statusText = statusText + words[i] + " ";
                                                break;
                                            // Description text is treated as quoted from its first
                                            // word, so keywords inside it are not read as clauses.
                                            // The clause ends at the first word ending in a quote,
                                            // which also ends a one-word description.
                                            case "DESCRIPTION":
                                                inQuotes = true;
                                                description = description + words[i] + " ";
                                                if (words[i].EndsWith("\""))
                                                {
                                                    inQuotes = false;
                                                    clause = string.Empty;
                                                }
                                                break;
                                            case "UNITS":
                                                units = units + words[i] + " ";
                                                break;
                                            case "DEFVAL":
                                                defVal = defVal + words[i] + " ";
                                                break;
                                            case "REFERENCE":
                                                inQuotes = true;
                                                reference = reference + words[i] + " ";
                                                if (words[i].EndsWith("\""))
                                                {
                                                    inQuotes = false;
                                                    clause = string.Empty;
                                                }
                                                break;
                                            case "INDEX":
                                                indexClause = indexClause + words[i] + " ";
                                                break;
                                            case "AUGMENTS":
                                                augments = augments + words[i] + " ";
                                                break;
                                            case "OBJECTS":
                                                objects = objects + words[i] + " ";
                                                break;
                                            // The ::= value is gathered until its closing brace,
                                            // which completes the definition. E.g. "::= { ifEntry
                                            // 1 }" builds " { ifEntry 1", and the brace trim later
                                            // leaves "ifEntry 1".
                                            case "::=":
                                                if (words[i] != "}")
                                                {
                                                    if (words[i].StartsWith("(") && words[i].EndsWith(")"))
                                                        definition += words[i];
                                                    else
                                                        definition += " " + words[i];
                                                }
                                                else
                                                {
                                                    // Hyphens are removed before the case-insensitive
                                                    // enum match, so "read-write " is matched as
                                                    // "readwrite ". Text that matches no Access member
                                                    // leaves Uninitialized.
                                                    access = Access.Uninitialized;
                                                    if (accessText.Length > 0)
                                                        try { access = (Access)Enum.Parse(typeof(Access), accessText.Replace("-", string.Empty), true); }
                                                        catch { }
                                                    // With no STATUS clause, the empty text fails to
                                                    // parse and the catch gives Uninitialized.
                                                    try { status = (Status)Enum.Parse(typeof(Status), statusText, true); }
                                                    catch { status = Status.Uninitialized; }
                                                    clause = string.Empty;
                                                    // NOTIFICATION-TYPE shares this branch, and
                                                    // inObjectType decides which handler gets the
                                                    // buffers. Only the notification receives the
                                                    // OBJECTS list.
                                                    if (inObjectType)
                                                    {
                                                        inObjectType = false;
                                                        objectTypeHandler(null, new ObjectTypeEventArgs(name.Trim(), syntax.Trim(), units.Trim(quoteTrimChars), access, status, description.Trim(quoteTrimChars), reference.Trim(quoteTrimChars), indexClause.Trim(braceTrimChars), augments.Trim(braceTrimChars), defVal.Trim(braceTrimChars), definition.Trim(braceTrimChars), moduleName.Trim()));
                                                    }
                                                    else
                                                    {
                                                        inNotificationType = false;
                                                        notificationTypeHandler(null, new NotificationTypeEventArgs(name.Trim(), objects.Trim(braceTrimChars), status, description.Trim(quoteTrimChars), definition.Trim(braceTrimChars), moduleName.Trim()));
                                                    }
                                                    // Every buffer that either definition kind fills is
                                                    // cleared, so the next OBJECT-TYPE or
                                                    // NOTIFICATION-TYPE starts empty.
                                                    definition =
                                                        objects =
                                                        description =
                                                        augments =
                                                        indexClause =
                                                        reference =
                                                        defVal =
                                                        units =
                                                        statusText =
                                                        accessText =
                                                        syntax =
                                                        name = string.Empty;
                                                }
                                                break;
                                        }
                                }
                                //Trap
                                else if (inTrapType)
                                {
                                    // TRAP-TYPE follows the SMIv1 layout, where the value after
                                    // ::= is a single trap number. The first meaningful word after
                                    // ::= therefore completes the trap without waiting for a
                                    // brace.
                                    if ((words[i] == "ENTERPRISE" || words[i] == "VARIABLES" || words[i] == "DESCRIPTION" || words[i] == "::=") && !inQuotes)
                                        clause = words[i];
                                    else
                                        switch (clause)
                                        {
                                            case "ENTERPRISE":
                                                enterprise = enterprise + words[i] + " ";
                                                break;
                                            case "VARIABLES":
                                                variables = variables + words[i] + " ";
                                                break;
                                            case "DESCRIPTION":
                                                inQuotes = true;
                                                description = description + words[i] + " ";
                                                if (words[i].EndsWith("\""))
                                                {
                                                    inQuotes = false;
                                                    clause = string.Empty;
                                                }
                                                break;
                                            case "::=":
                                                // E.g. "::= 3" fires the handler with definition
                                                // "3". VARIABLES has its braces trimmed, while
                                                // ENTERPRISE is only space-trimmed.
                                                definition += words[i];
                                                clause = string.Empty;
                                                inTrapType = false;
                                                trapTypeHandler(null, new TrapTypeEventArgs(name.Trim(), enterprise.Trim(), variables.Trim(braceTrimChars), description.Trim(quoteTrimChars), definition.Trim(), moduleName.Trim()));
                                                definition = description = variables = enterprise = name = string.Empty;
                                                break;
                                        }
                                }
                                //Type assignment and textual conventions
                                else if (inTypeAssignment)
                                {
                                    // A { straight after ::= means an OID value rather than a
                                    // type. The name moves to oidDefinition, and i is stepped back
                                    // so the loop increment revisits this same { in the OID
                                    // branch, skipping the previousWord update. E.g. "foo ::= {
                                    // bar 1 }" reports foo with definition "bar 1".
                                    if (words[i] == "{" && previousWord == "::=")
                                    {
                                        inTypeAssignment = false;
                                        inOidValue = true;
                                        oidDefinition = name;
                                        --i;
                                        continue;
                                    }
                                    else if ((words[i] == "TEXTUAL-CONVENTION" ||
                                        words[i] == "DISPLAY-HINT" ||
                                        words[i] == "STATUS" ||
                                        words[i] == "DESCRIPTION" ||
                                        words[i] == "REFERENCE" ||
                                        words[i] == "SYNTAX"
                                    ) && !inQuotes)
                                        clause = words[i];
                                    else
                                        switch (clause)
                                        {
                                            case "DISPLAY-HINT":
                                                displayHint = displayHint + words[i] + " ";
                                                break;
                                            case "STATUS":
                                                statusText = statusText + words[i] + " ";
                                                break;
                                            case "DESCRIPTION":
                                                description = description + words[i] + " ";
                                                // A word ending in two quotes is an escaped quote
                                                // inside the text, so it does not close the
                                                // description; a bare "" is an empty one.
                                                if (words[i].EndsWith("\"\""))
                                                    inQuotes = words[i] != "\"\"";
                                                else if (words[i].EndsWith("\"") && inQuotes)
                                                {
                                                    inQuotes = false;
                                                    // DEADSPACE swallows any words between the end of
                                                    // the description and the next keyword.
                                                    clause = "DEADSPACE";
                                                }
                                                else
                                                    inQuotes = true;
                                                break;
                                            case "REFERENCE":
                                                inQuotes = true;
                                                reference = reference + words[i] + " ";
                                                if (words[i].EndsWith("\""))
                                                    inQuotes = false;
                                                break;
                                            case "DEADSPACE":
                                                break;
                                            // Words build the syntax. A syntax containing { waits
                                            // for a } word; otherwise the last word of a line with
                                            // non-blank syntax marks it complete. E.g. "Idx ::=
                                            // INTEGER (1..10)" completes at the end of that line,
                                            // while "Flag ::= INTEGER { up(1), down(2) }"
                                            // completes at the }.
                                            default:
                                                if (!inComment)
                                                    syntax += words[i] + " ";
                                                if (syntax.IndexOf("{") > 0)
                                                {
                                                    if (words[i] == "}")
                                                        syntaxComplete = true;
                                                }
                                                else if (i == words.Length - 1 && syntax.Trim() != string.Empty)
                                                    syntaxComplete = true;
                                                break;
                                        }
                                }
                                //Groups
                                else if (inGroup)
                                {
                                    // Unlike the notification path, objects and notifications are
                                    // only space-trimmed. E.g. "OBJECTS { a, b }" is passed on as
                                    // "{ a, b }".
                                    if ((words[i] == "OBJECTS" || words[i] == "NOTIFICATIONS" || words[i] == "STATUS" || words[i] == "DESCRIPTION" || words[i] == "REFERENCE" || words[i] == "::=") && !inQuotes)
                                        clause = words[i];
                                    else
                                        switch (clause)
                                        {
                                            case "OBJECTS":
                                                objects = objects + words[i] + " ";
                                                break;
                                            case "NOTIFICATIONS":
                                                notifications = notifications + words[i] + " ";
                                                break;
                                            case "STATUS":
                                                statusText = statusText + words[i] + " ";
                                                break;
                                            case "SYNTAX":
                                                syntax = syntax + words[i] + " ";
                                                break;
                                            case "DESCRIPTION":
                                                inQuotes = true;
                                                description = description + words[i] + " ";
                                                if (words[i].EndsWith("\""))
                                                {
                                                    inQuotes = false;
                                                    clause = string.Empty;
                                                }
                                                break;
                                            case "REFERENCE":
                                                inQuotes = true;
                                                reference = reference + words[i] + " ";
                                                if (words[i].EndsWith("\""))
                                                {
                                                    inQuotes = false;
                                                    clause = string.Empty;
                                                }
                                                break;
                                            // The group completes at the } of its ::= value.
                                            // STATUS is parsed only when present, and otherwise
                                            // stays Uninitialized.
                                            case "::=":
                                                if (words[i] != "}")
                                                    definition = definition + words[i] + " ";
                                                else
                                                {
                                                    status = Status.Uninitialized;
                                                    if (statusText.Length != 0)
                                                        try { status = (Status)Enum.Parse(typeof(Status), statusText, true); }
                                                        catch { }
                                                    clause = string.Empty;
                                                    inGroup = false;
                                                    groupHandler(null, new GroupEventArgs(name.Trim(), objects.Trim(), notifications.Trim(), status, reference.Trim(), description.Trim(quoteTrimChars), definition.Trim(braceTrimChars), moduleName.Trim()));
                                                    definition = string.Empty;
                                                    reference = string.Empty;
                                                    description = string.Empty;
                                                    syntax = string.Empty;
                                                    notifications = string.Empty;
                                                    objects = string.Empty;
                                                    statusText = string.Empty;
                                                    name = string.Empty;
                                                }
                                                break;
                                        }
                                }
                                //New def starting
                                else if (words[i] == "OBJECT-TYPE")
                                {
                                    // A keyword directly followed by MACRO on the same line is the
                                    // macro's own definition, so it starts nothing. Otherwise the
                                    // word before it is the definition's name; e.g. "ifIndex
                                    // OBJECT-TYPE" names ifIndex, even across a line break.
                                    if (!(words.Length > (i + 1) && words[i + 1] == "MACRO"))
                                    {
                                        inObjectType = true;
                                        name = previousWord;
                                    }
                                }
                                else if (words[i] == "NOTIFICATION-TYPE")
                                {
                                    if (!(words.Length > (i + 1) && words[i + 1] == "MACRO"))
                                    {
                                        inNotificationType = true;
                                        name = previousWord;
                                    }
                                }
                                else if (words[i] == "TRAP-TYPE")
                                {
                                    if (!(words.Length > (i + 1) && words[i + 1] == "MACRO"))
                                    {
                                        inTrapType = true;
                                        name = previousWord;
                                    }
                                }
                                else if (words[i] == "OBJECT-IDENTIFIER")
                                    oidDefinition = previousWord;
                                else if (words.Length > (i + 1) && words[i] == "OBJECT" && words[i + 1] == "IDENTIFIER")
                                {
                                    // The two-word form consumes IDENTIFIER here so it is not seen
                                    // again, and the name waits in oidDefinition for the ::= check
                                    // above. E.g. "system OBJECT IDENTIFIER ::= { mib-2 1 }"
                                    // reports system with definition "mib-2 1".
                                    oidDefinition = previousWord;
                                    ++i;
                                }
                                else if (words[i] == "OBJECT-GROUP" || words[i] == "NOTIFICATION-GROUP" || words[i] == "NOTIFICATIONS-GROUP")
                                {
                                    // All three group keywords share one collector and one
                                    // handler.
                                    inGroup = true;
                                    name = previousWord;
                                }
                                else if (words[i] == "MODULE-IDENTITY" || words[i] == "MODULE-COMPLIANCE" || words[i] == "OBJECT-IDENTITY" || words[i] == "AGENT-CAPABILITIES")
                                {
                                    // Identity-style macros are only scanned for their ::=. The
                                    // OID value after it is reported through
                                    // objectIdentifierHandler under this name.
                                    identityName = previousWord;
                                }
                                else if (words[i] == "DEFINITIONS" && !inComment && !inQuotes)
                                {
                                    // DEFINITIONS ends the name collected since the last END, or
                                    // since the start of the stream, and announces the module. The
                                    // import arguments are null, which ModuleEventArgs turns into
                                    // an empty list and a null imported name.
                                    moduleName = moduleName.Trim();
                                    moduleHandler(null, new ModuleEventArgs(null, null, moduleName));
                                    awaitingBegin = true;
                                    readingModuleName = false;

                                }
                                else if (words[i] == "::=" && !awaitingBegin)
                                {
                                    // Any ::= other than the one before BEGIN starts a type
                                    // assignment named by the preceding word. The type-assignment
                                    // branch then decides whether it is a textual convention, a
                                    // plain type or an OID value.
                                    name = previousWord;
                                    inTypeAssignment = true;
                                }
                            }

                        }

                        // Words in comments, import lists and macro bodies never become
                        // previousWord, and neither do empty words. This lets a name pair with the
                        // keyword that follows it, even across lines.
                        if (!inComment && !inImports && !inMacro && words[i] != " " && words[i] != "\t" && words[i] != string.Empty)
                            previousWord = words[i];
                    }//for each word

                    // Pumps the Windows Forms message queue after each line so a UI thread running
                    // the parse stays responsive. UI event handlers can therefore run between
                    // lines of the parse.
                    System.Windows.Forms.Application.DoEvents();
                }
                while (line != null);
            }
            catch (Exception _ex)
            { throw new Exception("Fatal parser error in " + moduleName + " on line: " + lineNumber.ToString(), _ex); }
        }

        /// <summary>
        /// Base for definitions that end in an OID value: the defined symbol, the value text and
        /// the name of the module being parsed.
        /// </summary>
        internal class ObjectIdentifierEventArgs : EventArgs
        {
            string name, definition, moduleName;

            public ObjectIdentifierEventArgs(string name, string definition, string moduleName)
            {
                this.name = name;
                this.definition = definition;
                this.moduleName = moduleName;
            }

            public string Name { get { return name; } }
            public string Definition { get { return definition; } }
            public string ModuleName { get { return moduleName; } }
        }
        /// <summary>
        /// For traps, Definition holds the single word after ::= rather than a brace value.
        /// </summary>
        internal class TrapTypeEventArgs : ObjectIdentifierEventArgs
        {
            string enterprise, description, variables;

            public TrapTypeEventArgs(string name, string enterprise, string variables, string description, string definition, string module)
                : base(name, definition, module)
            {
                this.enterprise = enterprise;
                this.variables = variables;
                this.description = description;
            }

            public string Enterprise { get { return enterprise; } }
            public string Variables { get { return variables; } }
            public string Description { get { return description; } }
        }
        /// <summary>
        /// As filled by the notification path, Objects has its braces and spaces trimmed, and
        /// Description its quotes.
        /// </summary>
        internal class NotificationTypeEventArgs : ObjectIdentifierEventArgs
        {
            string objects, description;
            Status status;

            public NotificationTypeEventArgs(string name, string objects, Status status, string description, string definition, string module)
                : base(name, definition, module)
            {
                this.objects = objects;
                this.status = status;
                this.description = description;
            }

            public string Objects { get { return objects; } }
            public string Description { get { return description; } }
            public Status Status { get { return status; } }
        }
        /// <summary>
        /// Reuses the notification fields for OBJECTS, status and description, and adds the group's
        /// NOTIFICATIONS list and reference text.
        /// </summary>
        internal class GroupEventArgs : NotificationTypeEventArgs
        {
            string reference, notifications;
            public string[] Members;

            public GroupEventArgs(string name, string objects, string notifications, Status status, string reference, string description, string definition, string module)
                : base(name, objects, status, description, definition, module)
            {
                this.notifications = notifications;
                this.reference = reference;
            }

            public string Notifications { get { return notifications; } }
            public string Reference { get { return reference; } }
        }
        internal class ObjectTypeEventArgs : ObjectIdentifierEventArgs
        {
            string syntax, units, description, reference, index, augments, defVal;
            Access access;
            Status status;

            public ObjectTypeEventArgs(
                string name, string syntax, string units, Access access, Status status, string description, string reference, string index,
                string augments, string defval, string definition, string module
            ) : base(name, definition, module)
            {
                // Collapses every run of spaces in the syntax to one, repeating until the length
                // stops changing. E.g. "OCTET  STRING   (SIZE" becomes "OCTET STRING (SIZE".
                syntax = syntax.Trim();
                int length;
                do
                {
                    length = syntax.Length;
                    syntax = syntax.Replace("  ", " ");
                } while (length != syntax.Length);
                syntax = syntax.Replace("  ", " ");

                this.syntax = syntax;
                this.units = units;
                this.access = access;
                this.status = status;
                this.description = description;
                this.reference = reference;
                this.index = index;
                this.augments = augments;
                // defVal here is the field; the parameter is spelled defval.
                defVal = defval;
            }

            public string Syntax { get { return syntax; } }
            public string Units { get { return units; } }
            public Access Access { get { return access; } }
            public Status Status { get { return status; } }
            public string Description { get { return description; } }
            public string Reference { get { return reference; } }
            public string Index { get { return index; } }
            public string Augments { get { return augments; } }
            public string DefVal { get { return defVal; } }
        }
        /// <summary>
        /// Syntax is the space-trimmed type text, so it keeps any { ... } value list. Module holds
        /// the module name.
        /// </summary>
        internal class TextualConventionEventArgs : EventArgs
        {
            string name, displayHint, description, syntax, module;
            Status status;

            public TextualConventionEventArgs(string name, string displayHint, Status status, string description, string syntax, string module)
            {
                this.name = name;
                this.displayHint = displayHint;
                this.status = status;
                this.description = description;
                this.syntax = syntax;
                this.module = module;
            }

            public string Name { get { return name; } }
            public string DisplayHint { get { return displayHint; } }
            public Status Status { get { return status; } }
            public string Description { get { return description; } }
            public string Syntax { get { return syntax; } }
            public string Module { get { return module; } }
        }
        /// <summary>
        /// Used both for the module-start event, with null imports and a null imported module, and
        /// for each FROM clause.
        /// </summary>
        internal class ModuleEventArgs : EventArgs
        {
            List<string> importedNames = new List<string>();
            string importedModuleName, moduleName;

            public ModuleEventArgs(List<string> importedNames, string importedModuleName, string moduleName)
            {
                // Trims the imported module name and drops one trailing semicolon; e.g.
                // "SNMPv2-SMI;" becomes "SNMPv2-SMI".
                if (importedModuleName != null)
                {
                    this.importedModuleName = importedModuleName.Trim();
                    if (this.importedModuleName.EndsWith(";"))
                        this.importedModuleName = this.importedModuleName.Substring(0, this.importedModuleName.Length - 1);
                }
                // Copies the caller's list instead of keeping it, trimming each name and dropping
                // one trailing comma. A null list leaves this one empty.
                if (importedNames != null)
                {
                    string trimmed;
                    foreach (string importedName in importedNames)
                    {
                        trimmed = importedName.Trim();
                        if (trimmed.EndsWith(","))
                            trimmed = trimmed.Substring(0, trimmed.Length - 1);
                        this.importedNames.Add(trimmed);
                    }
                }
                this.moduleName = moduleName;
            }

            public List<string> ImportedNames { get { return importedNames; } }
            public string ImportedModuleName { get { return importedModuleName; } }
            public string ModuleName { get { return moduleName; } }
        }
    }
}
