/*
 * Reads MIB module text from a stream and reports each definition it recognises through
 * caller-supplied callbacks, without building any model of its own. Parse reads the text line by
 * line and runs one long state machine. A construct keyword or a bare "::=" switches on a mode
 * flag, and the clause text that follows is accumulated into local strings. The matching handler
 * is called once the token that closes the value is seen. The nested EventArgs classes carry those
 * accumulated strings, lightly trimmed, to the handlers. Each event also carries the module name
 * taken from the text before DEFINITIONS.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuateTec;

/// <summary>
/// Has no fields; every piece of parse state is a local of Parse, so each call starts from a fresh
/// state.
/// </summary>
internal class MibParser
{
    internal MibParser() {
    }

    /// <summary>
    /// Parse invokes every handler with a null source, so the arguments object is the only payload.
    /// </summary>
    internal delegate void MibEntryHandler(Object source, MibEntryEventArgs e);
    internal delegate void TrapTypeHandler(Object source, TrapTypeEventArgs e);
    internal delegate void NotificationTypeHandler(Object source, NotificationTypeEventArgs e);
    internal delegate void TextualConventionHandler(Object source, TextualConventionEventArgs e);
    internal delegate void ObjectTypeHandler(Object source, ObjectTypeEventArgs e);
    internal delegate void ObjectGroupHandler(Object source, ObjectGroupEventArgs e);
    internal delegate void ImportsHandler(Object source, ImportsEventArgs e);

    /// <summary>
    /// Common payload for parsed entries. The three-argument constructor leaves Description null,
    /// and the internal setters let only this assembly change values after construction.
    /// </summary>
    internal class MibEntryEventArgs : EventArgs
    {
        private string name;
        private string definition;
        private string description;
        private string moduleName;
        public string Name { get { return name; } internal set { name = value; } }
        public string Definition { get { return definition; } internal set { definition = value; } }
        public string Description { get { return description; } internal set { description = value; } }
        public string ModuleName { get { return moduleName; } internal set { moduleName = value; } }

        public MibEntryEventArgs(string name, string definition, string moduleName) {
            Name = name;
            Definition = definition;
            ModuleName = moduleName;
        }

        public MibEntryEventArgs(string name, string definition, string description, string moduleName) {
            Name = name;
            Definition = definition;
            Description = description;
            ModuleName = moduleName;
        }
    }

    /// <summary>
    /// Payload for a trap. Definition holds the single token that followed ::=, while Enterprise
    /// and Variables hold the clause text as collected.
    /// </summary>
    internal class TrapTypeEventArgs : MibEntryEventArgs
    {
        private string enterprise;
        private string variables;

        public TrapTypeEventArgs(string name, string enterprise, string variables, string description, string definition, string module) :
            base(name, definition, description, module) {
            this.enterprise = enterprise;
            this.variables = variables;
        }
        public string Enterprise { get { return enterprise; } }
        public string Variables { get { return variables; } }
    }

    /// <summary>
    /// Payload for a notification. Parse passes Objects with surrounding blanks and braces trimmed
    /// off.
    /// </summary>
    internal class NotificationTypeEventArgs : MibEntryEventArgs
    {
        private string objects;
        private Status status;
        public NotificationTypeEventArgs(string name, string objects, Status status, string description, string definition, string module) :
            base (name, definition, description, module){
            this.objects = objects;
            this.status = status;
        }
        public string Objects { get { return objects; } }
        public Status Status { get { return status; } }
    }

    /// <summary>
    /// Reuses the notification payload for OBJECT-GROUP, NOTIFICATION-GROUP and NOTIFICATIONS-GROUP
    /// and adds the NOTIFICATIONS and REFERENCE clauses. Parse trims only whitespace from these
    /// clause strings, so braces around the OBJECTS list are kept.
    /// </summary>
    internal class ObjectGroupEventArgs : NotificationTypeEventArgs
    {
        private string reference;
        private string notifications;
        public string[] Tokens;
        public ObjectGroupEventArgs(string name, string objects, string notifications, Status status, string reference, string description, string definition, string module) :
            base(name, objects, status, description, definition, module) {
            this.notifications = notifications;
            this.reference = reference;
        }
        public string Notifications { get { return notifications; } }
        public string Reference { get { return reference; } }
    }

    internal class ObjectTypeEventArgs : MibEntryEventArgs
    {
        /// <summary>
        /// Only the syntax string is normalised in the constructor; the other strings are stored as
        /// Parse passes them.
        /// </summary>
        private string syntax;
        private string units;
        private string reference;
        private string index;
        private string augments;
        private string defVal;
        private Access access;
        private Status status;
        public ObjectTypeEventArgs(string name, string syntax, string units, Access access, Status status, string description,
            string reference, string index, string augments, string defval, string definition, string module) :
            base(name, definition, description, module){
            // syntax must be non-null, because it is trimmed before anything else is done with it.
            syntax = syntax.Trim();
            // Collapses any run of spaces to a single space by halving runs until a pass no longer
            // shortens the string. For example, four spaces in "INTEGER    (1..10)" become two,
            // then one, and the third pass changes nothing, which ends the loop.
            int before;
            do {
                before = syntax.Length;
                syntax = syntax.Replace("  ", " ");
            } while (before != syntax.Length);
            syntax = syntax.Replace("  ", " ");
            
            this.syntax = syntax;
            this.units = units;
            this.access = access;
            this.status = status;
            this.reference = reference;
            this.index = index;
            this.augments = augments;
            this.defVal = defval;
        }
        public string Syntax { get { return syntax; } }
        public string Units { get { return units; } }
        public Access Access { get { return access; } }
        public Status Status { get { return status; } }
        public string Reference { get { return reference; } }
        public string Index { get { return index; } }
        public string Augments { get { return augments; } }
        public string DefVal { get { return defVal; } }
    }

    /// <summary>
    /// Stand-alone payload for a type assignment introduced by a bare ::=, whether or not it uses
    /// TEXTUAL-CONVENTION. Unlike the entry payloads, it names its module in Module and has no
    /// Definition.
    /// </summary>
    internal class TextualConventionEventArgs : EventArgs
    {
        private string name;
        private string displayHint;
        private string description;
        private string syntax;
        private string module;
        private Status status;
        public TextualConventionEventArgs(string name, string displayHint, Status status, string description, string syntax, string module) {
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
    /// Serves two events: one IMPORTS ... FROM clause, and the start of a module, where list and
    /// imported module are both null and only ModuleName is set.
    /// </summary>
    internal class ImportsEventArgs : EventArgs
    {
        private string importedModuleName;
        private string moduleName;
        /// <summary>
        /// The constructor copies names into this list. Parse clears its own list right after each
        /// call, so ImportedNames keeps its contents only because of this copy.
        /// </summary>
        private List<String> importedNames = new List<string>();
        public ImportsEventArgs(List<String> importedNames, String importedModuleName, String moduleName) {
            // The token after FROM may carry the statement's closing semicolon: "SNMPv2-SMI;"
            // becomes "SNMPv2-SMI". A null module name stays null.
            if (importedModuleName != null) {
                this.importedModuleName = importedModuleName.Trim();
                if (this.importedModuleName.EndsWith(";")) {
                    this.importedModuleName = this.importedModuleName.Substring(0, this.importedModuleName.Length - 1);
                }
            }
            if (importedNames != null) {
                // Names on the same line as IMPORTS are split on spaces only, so they keep their
                // commas, as in "ifIndex,"; the trailing comma is stripped here. Each name must be
                // non-null.
                foreach (String name in importedNames) {
                    String trimmedName = name.Trim();
                    if (trimmedName.EndsWith(",")) {
                        trimmedName = trimmedName.Substring(0, trimmedName.Length - 1);
                    }
                    this.importedNames.Add(trimmedName);
                }
            }
            this.moduleName = moduleName;
        }
        public List<String> ImportedNames { get { return importedNames; } }
        public string ImportedModuleName { get { return importedModuleName; } }
        public string ModuleName { get { return moduleName; } }
    }

    /// <summary>
    /// Reads the stream to its end and calls the matching handler as each construct closes.
    /// Handlers are invoked without null checks, so any handler a construct in the stream needs
    /// must be supplied. onModuleFound receives an ImportsEventArgs carrying only the module name.
    /// Any exception raised while reading, parsing or inside a handler escapes as a new Exception
    /// naming the current module and line count.
    /// </summary>
    internal static void Parse(Stream mibStream, ObjectTypeHandler onObjectTypeFound, TrapTypeHandler onTrapTypeFound,
        NotificationTypeHandler onNotificationTypeFound, MibEntryHandler onMibEntryFound,
        TextualConventionHandler onTextualConventionFound, ObjectGroupHandler onObjectGroupFound,
        ImportsHandler onImportsFound, ImportsHandler onModuleFound) {
        string line = String.Empty;
        // Counts every line read, blank ones included; this is the number quoted in error
        // messages.
        int lineCount = 0;
        bool inComment = false;
        string[] tokens;
        bool inBraces = false;
        bool isObjectType = false;
        bool isTrapType = false;
        bool isImport = false;
        bool inMacro = false;
        bool isObjectIdentifier = false;
        bool isNotificationType = false;
        bool isTextualConvention = false;
        bool isObjectGroup = false;
        // Persists across lines. While set, it stops comment markers, END, IMPORTS and clause
        // keywords inside quoted text from being acted on.
        bool inDQuote = false;
        bool collectImportNames = true;
        // awaitingBegin is set by DEFINITIONS and cleared by BEGIN. findModuleName is true at the
        // start and again after each END, and while it is true tokens feed moduleName.
        bool awaitingBegin = false;
        bool inRevision = false;
        // Set when a type assignment's syntax looks finished; the report is made on the following
        // token.
        bool conventionComplete = false;
        bool findModuleName = true;
        // separators strips blanks and surrounding quotes from quoted clauses. seper2 strips
        // blanks and braces from braced clauses such as INDEX or the OID after ::=.
        char[] separators = new char[] { ' ', '"' };
        char[] seper2 = new char[] { ' ', '{', '}' };
        // Clause accumulators. Each keyword's following tokens are appended with a trailing space,
        // and the accumulators are reset after their construct is reported.
        String name = String.Empty;
        String syntax = String.Empty;
        String access = String.Empty;
        String status = String.Empty;
        String units = String.Empty;
        String defVal = String.Empty;
        String reference = String.Empty;
        String index = String.Empty;
        String augments = String.Empty;
        String description = String.Empty;
        String definition = String.Empty;
        String enterprise = String.Empty;
        String variables = String.Empty;
        String objects = String.Empty;
        String notifications = String.Empty;
        String displayHint = String.Empty;
        String moduleName = String.Empty;
        // lastKeyword routes each token to the accumulator of the most recent clause keyword.
        // lastToken keeps the previous significant token, which becomes the name when a construct
        // keyword follows it.
        String lastKeyword = String.Empty;
        String objectIdentifier = String.Empty;
        String convention = String.Empty;
        String lastToken = String.Empty;
        // Names gathered since IMPORTS or since the last FROM module; cleared after each report.
        List<String> importedNames = new List<string>();
        StreamReader reader = new StreamReader(mibStream);
        try {
            while (true) {
                // Comment state is reset at the start of every line, so a -- comment never carries
                // over; quote and keyword state do carry over.
                inComment = false;
                line = reader.ReadLine();
                lineCount++;
                if (line == null)
                    break;
                line = line.Trim();
                if (line == "")
                    continue;
                // Padding these symbols with spaces makes each a separate token even when written
                // against a word. For example, "{iso(1)}" yields the tokens "{", "iso(1)" and "}";
                // the empty pieces are skipped below.
                line = line.Replace("{", " { ");
                line = line.Replace("}", " } ");
                line = line.Replace("\t", " ");
                line = line.Replace("--", " -- ");
                line = line.Replace("::=", " ::= ");
                // isImport still reflects the previous line at this point. Continuation lines of
                // an IMPORTS list are therefore split on commas too, while the line holding
                // IMPORTS itself is not.
                if (isImport) {
                    tokens = line.Split(new char[] { ' ', ',' });
                } else {
                    tokens = line.Split(new char[] { ' ' });
                }
                for (int i = 0; i < tokens.Length; i++) {
                    if (tokens[i].Length == 0)
                        continue;
                    // An unquoted -- toggles comment state, so a second -- on the same line closes
                    // the comment. The marker token is dropped here unless a module name is being
                    // sought or a type assignment is waiting to be reported; in those cases it
                    // goes on to the checks below.
                    if (tokens[i] == "--" && !inDQuote) {
                        inComment = !inComment;
                        if (!findModuleName && !conventionComplete)
                            continue;
                    } else if (findModuleName) {
                        if (tokens[i] == "{" && !inComment) {
                            inBraces = true;
                        }
                        if (!inBraces && !inComment && tokens[i] != "DEFINITIONS") {
                            moduleName += tokens[i];
                        }
                        if (tokens[i] == "}")
                            inBraces = false;
                    }
                    // A type assignment whose syntax looked finished is reported on the next token
                    // rather than at once, so a "{" on the following line can still extend its
                    // syntax. The token that triggers the report is then processed normally, for
                    // example as the name of the next definition.
                    if (conventionComplete) {
                        conventionComplete = false;
                        if (tokens[i] != "{") {
                            lastKeyword = String.Empty;
                            isTextualConvention = false;

                            Status convertedStatus;
                            // The status text is parsed case-insensitively. Empty or unrecognised
                            // text falls back to Uninitialized instead of failing the parse.
                            if (status != null && status.Length > 0) {
                                try {
                                    convertedStatus = (Status)Enum.Parse(typeof(Status), status, true);
                                } catch {
                                    convertedStatus = Status.Uninitialized;
                                }
                            } else
                                convertedStatus = Status.Uninitialized;
                            onTextualConventionFound(null, new TextualConventionEventArgs(name.Trim(), displayHint.Trim(separators), convertedStatus, description.Trim(separators), syntax.Trim(), moduleName.Trim()));
                            syntax = description = status = displayHint = name = String.Empty;
                        }
                    }
                    // Tokens inside comments are normally skipped. A type assignment still sees
                    // them, so its end-of-line completion check works when a line ends in a
                    // comment, but its accumulators ignore the commented words.
                    if (!inComment || isTextualConvention) {
                        // An unquoted END outside a macro closes the module. Clearing the name and
                        // re-entering name search lets one stream hold several modules in
                        // sequence.
                        if (!inMacro && tokens[i] == "END" && !inDQuote) {
                            findModuleName = true;
                            moduleName = "";
                        } else if (awaitingBegin && tokens[i] == "BEGIN") {
                            awaitingBegin = false;
                            findModuleName = false;
                        } else if (tokens[i] == "IMPORTS" && !inDQuote) {
                            collectImportNames = true;
                            isImport = true;
                        } else if (tokens[i] == "MACRO" && !inDQuote) {
                            inMacro = true;
                        } else if (isImport) {
                            if (collectImportNames) {
                                if (tokens[i].EndsWith(";")) {
                                    isImport = false;
                                } else if (tokens[i] == "FROM") {
                                    collectImportNames = false;
                                } else {
                                    importedNames.Add(tokens[i]);
                                }
                            } else {
                                // The event copies the names, so clearing the list afterwards does
                                // not affect it.
                                onImportsFound(null, new ImportsEventArgs(importedNames, tokens[i], moduleName.Trim()));
                                importedNames.Clear();
                                if (tokens[i].EndsWith(";")) {
                                    isImport = false;
                                } else {
                                    collectImportNames = true;
                                }
                            }
                        } else if (inMacro) {
                            convention = String.Empty;
                            if (tokens[i] == "END") {
                                inMacro = false;
                            }
                        } else if (isObjectIdentifier) {
                            if (tokens[i] != "}") {
                                if (tokens[i].StartsWith("(") && tokens[i].EndsWith(")")) {
                                    objectIdentifier += tokens[i];
                                } else {
                                    objectIdentifier = objectIdentifier + " " + tokens[i];
                                }
                            } else {
                                int start = objectIdentifier.IndexOf(" ");
                                int end = objectIdentifier.IndexOf("{");
                                try {
                                    onMibEntryFound(null, new MibEntryEventArgs(objectIdentifier.Substring(0, start), objectIdentifier.Substring(end + 1).Trim(), description.Trim(), moduleName.Trim()));
                                } catch (Exception thrown) {
                                    throw new Exception(lineCount.ToString() + ": Error parsing OBJECT IDENTIFIER", thrown);
                                }
                                description = String.Empty;
                                objectIdentifier = String.Empty;
                                isObjectIdentifier = false;
                            }
                        } else if (convention != String.Empty) {
                            // An unquoted keyword moves straight to the token after it. When the
                            // keyword ends the line, the next line's first token is read under it,
                            // because lastKeyword persists across lines.
                            if (tokens[i] == "DESCRIPTION" || tokens[i] == "REVISION" || tokens[i] == "::=") {
                                if (!inDQuote) {
                                    lastKeyword = tokens[i];
                                    if (i + 1 >= tokens.Length)
                                        continue;
                                    i++;
                                }
                            }
                            switch (lastKeyword) {
                                case "DESCRIPTION":
                                    // REVISION sets inRevision, so a revision's own DESCRIPTION is
                                    // read to its closing quote without being kept; that closing
                                    // quote clears inRevision again.
                                    inDQuote = true;
                                    if (!inRevision && !String.IsNullOrWhiteSpace(tokens[i]))
                                        description += tokens[i] + " ";
                                    if (tokens[i].EndsWith("\"")) {
                                        inRevision = false;
                                        inDQuote = false;
                                        lastKeyword = String.Empty;
                                    }
                                    break;
                                case "REVISION":
                                    inRevision = true;
                                    if (tokens[i].EndsWith("\"")) {
                                        lastKeyword = String.Empty;
                                    }
                                    break;
                                // The token after ::= is the opening brace, so objectIdentifier
                                // starts as "name {" and the OID branch takes over from the next
                                // token. The collected description is reported with it.
                                case "::=":
                                    lastKeyword = String.Empty;
                                    objectIdentifier = convention + " " + tokens[i];
                                    convention = String.Empty;
                                    isObjectIdentifier = true;
                                    break;
                            }
                        } else if (objectIdentifier != String.Empty) {
                            if (tokens[i] == "::=") {
                                isObjectIdentifier = true;
                            } else {
                                objectIdentifier = String.Empty;
                            }
                        } else if (isObjectType || isNotificationType) {
                            if ((tokens[i] == "SYNTAX" || tokens[i] == "ACCESS" || tokens[i] == "MAX-ACCESS" || tokens[i] == "STATUS" ||
                                tokens[i] == "DESCRIPTION" || tokens[i] == "UNITS" || tokens[i] == "DEFVAL" || tokens[i] == "REFERENCE" ||
                                tokens[i] == "INDEX" || tokens[i] == "AUGMENTS" || tokens[i] == "OBJECTS" || tokens[i] == "::=") && !inDQuote) {
                                lastKeyword = tokens[i];
                            } else {
                                switch (lastKeyword) {
                                    case "SYNTAX":
                                        syntax += tokens[i] + " ";
                                        break;
                                    case "ACCESS":
                                    case "MAX-ACCESS":
                                        access += tokens[i] + " ";
                                        break;
                                    case "STATUS":
                                        status += tokens[i] + " ";
                                        break;
                                    case "DESCRIPTION":
                                        inDQuote = true;
                                        description += tokens[i] + " ";
                                        if (tokens[i].EndsWith("\"")) {
                                            inDQuote = false;
                                            lastKeyword = String.Empty;
                                        }
                                        break;
                                    case "UNITS":
                                        units += tokens[i] + " ";
                                        break;
                                    case "DEFVAL":
                                        defVal += tokens[i] + " ";
                                        break;
                                    case "REFERENCE":
                                        inDQuote = true;
                                        reference += tokens[i] + " ";
                                        if (tokens[i].EndsWith("\"")) {
                                            inDQuote = false;
                                            lastKeyword = String.Empty;
                                        }
                                        break;
                                    case "INDEX":
                                        index += tokens[i] + " ";
                                        break;
                                    case "AUGMENTS":
                                        augments += tokens[i] + " ";
                                        break;
                                    case "OBJECTS":
                                        objects += tokens[i] + " ";
                                        break;
                                    case "::=":
                                        // Parenthesised numbers are glued to the preceding label,
                                        // so "iso (1)" becomes "iso(1)"; other tokens are
                                        // space-separated.
                                        if (tokens[i] != "}") {
                                            if (tokens[i].StartsWith("(") && tokens[i].EndsWith(")"))
                                                definition += tokens[i];
                                            else
                                                definition = definition + " " + tokens[i];
                                        } else {
                                            // The closing brace ends the definition. Access text
                                            // such as "read-only" loses its hyphens before a
                                            // case-insensitive parse. Status is parsed only when
                                            // its trimmed, title-cased form is a defined Status
                                            // name, for example "current" checked as "Current".
                                            // Any failure leaves Uninitialized.
                                            Access convertedAccess = Access.Uninitialized;
                                            if (access.Length > 0) {
                                                try {
                                                    convertedAccess = (Access)Enum.Parse(typeof(Access), access.Replace("-", String.Empty), true);
                                                } catch { }
                                            }
                                            Status convertedStatus;
                                            if (Enum.IsDefined(typeof(Status), System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(status.Trim()))) {
                                                try {
                                                    convertedStatus = (Status)Enum.Parse(typeof(Status), status, true);
                                                } catch {
                                                    convertedStatus = Status.Uninitialized;
                                                }
                                            } else
                                                convertedStatus = Status.Uninitialized;
                                            lastKeyword = String.Empty;
                                            // The flag that is set decides which report is made.
                                            // INDEX, AUGMENTS, DEFVAL and the OID lose their
                                            // braces, so "::= { ifEntry 1 }" becomes definition
                                            // "ifEntry 1".
                                            if (isObjectType) {
                                                isObjectType = false;
                                                onObjectTypeFound(null, new ObjectTypeEventArgs(name.Trim(), syntax.Trim(), units.Trim(separators), convertedAccess,
                                                    convertedStatus, description.Trim(separators), reference.Trim(separators), index.Trim(seper2), augments.Trim(seper2), defVal.Trim(seper2), definition.Trim(seper2), moduleName.Trim()));
                                            } else {
                                                isNotificationType = false;
                                                onNotificationTypeFound(null, new NotificationTypeEventArgs(name.Trim(),
                                                    objects.Trim(seper2), convertedStatus, description.Trim(separators), definition.Trim(seper2), moduleName.Trim()));
                                            }
                                            // Reset so the next definition does not inherit clause
                                            // text from this one.
                                            definition = objects = description = augments = index = reference = String.Empty;
                                            defVal = units = status = access = syntax = name = String.Empty;
                                        }
                                        break;
                                }
                            }
                        } else if (isTrapType) {
                            // A trap is reported on the first token after ::=, and that token
                            // alone becomes its definition. For example, "::= 3" gives "3".
                            if ((tokens[i] == "ENTERPRISE" || tokens[i] == "VARIABLES" || tokens[i] == "DESCRIPTION" || tokens[i] == "::=") && !inDQuote) {
                                lastKeyword = tokens[i];
                            } else {
                                switch (lastKeyword) {
                                    case "ENTERPRISE":
                                        enterprise += tokens[i] + " ";
                                        break;
                                    case "VARIABLES":
                                        variables += tokens[i] + " ";
                                        break;
                                    case "DESCRIPTION":
                                        inDQuote = true;
                                        description += tokens[i] + " ";
                                        if (tokens[i].EndsWith("\"")) {
                                            inDQuote = false;
                                            lastKeyword = String.Empty;
                                        }
                                        break;
                                    case "::=":
                                        definition += tokens[i];
                                        lastKeyword = String.Empty;
                                        isTrapType = false;
                                        onTrapTypeFound(null, new TrapTypeEventArgs(name.Trim(), 
                                            enterprise.Trim(), variables.Trim(seper2), description.Trim(separators), definition.Trim(), moduleName.Trim()));
                                        definition = description = variables = enterprise = name = String.Empty;
                                        break;
                                }
                            }
                        } else if (isTextualConvention) {
                            if (tokens[i] == "{" && lastToken == "::=") {
                                isTextualConvention = false;
                                isObjectIdentifier = true;
                                objectIdentifier = name;
                                i--;
                                continue;
                            }
                            // Tokens read under TEXTUAL-CONVENTION, or under no recognised
                            // keyword, fall through to the default case and build the syntax, as
                            // in "Foo ::= INTEGER".
                            if ((tokens[i] == "TEXTUAL-CONVENTION" || tokens[i] == "DISPLAY-HINT" || tokens[i] == "STATUS" ||
                                tokens[i] == "DESCRIPTION" || tokens[i] == "REFERENCE" || tokens[i] == "SYNTAX") && !inDQuote) {
                                lastKeyword = tokens[i];
                            } else {
                                switch (lastKeyword) {
                                    // Set once a DESCRIPTION closes. It swallows tokens until the
                                    // next keyword, so stray words stay out of the syntax.
                                    case "DEADSPACE":
                                        break;
                                    case "DISPLAY-HINT":
                                        if (!inComment)
                                            displayHint += tokens[i] + " ";
                                        break;
                                    case "STATUS":
                                        if (!inComment)
                                            status += tokens[i] + " ";
                                        break;
                                    case "DESCRIPTION":
                                        if (!inComment)
                                            description += tokens[i] + " ";
                                        // A token ending in two quotes clears inDQuote but stays
                                        // in DESCRIPTION. A token ending in a quote that opens the
                                        // string, or follows an open one, closes it. Any other
                                        // token marks the string open. For example, "Shows" then
                                        // "text." closes on the second token.
                                        if (tokens[i].EndsWith("\"\"")) {
                                            inDQuote = false;
                                        } else if (tokens[i].EndsWith("\"") && (inDQuote || tokens[i].StartsWith("\""))) {
                                            inDQuote = false;
                                            lastKeyword = "DEADSPACE";
                                        } else {
                                            inDQuote = true;
                                        }
                                        break;
                                    case "REFERENCE":
                                        inDQuote = true;
                                        if (!inComment)
                                            reference += tokens[i] + " ";
                                        if (tokens[i].EndsWith("\""))
                                            inDQuote = false;
                                        break;
                                    case "SYNTAX":
                                    default:
                                        if (!inComment)
                                            syntax += tokens[i] + " ";
                                        // When the syntax holds a brace, as in "INTEGER { up(1),
                                        // down(2) }", the first "}" marks completion. Otherwise
                                        // the last token of a line with non-empty syntax does. The
                                        // report itself waits for the next token.
                                        if (syntax.IndexOf("{") > 0) {
                                            if (tokens[i] == "}") {
                                                conventionComplete = true;
                                            }
                                        } else {
                                            if (i == tokens.Length - 1 && syntax.Trim() != String.Empty) {
                                                conventionComplete = true;
                                            }
                                        }
                                        break;
                                }
                            }
                        } else if (isObjectGroup) {
                            if ((tokens[i] == "OBJECTS" || tokens[i] == "NOTIFICATIONS" || tokens[i] == "STATUS" || tokens[i] == "DESCRIPTION" || tokens[i] == "REFERENCE" || tokens[i] == "::=") && !inDQuote) {
                                lastKeyword = tokens[i];
                            } else {
                                switch (lastKeyword) {
                                    case "OBJECTS":
                                        objects += tokens[i] + " ";
                                        break;
                                    case "NOTIFICATIONS":
                                        notifications += tokens[i] + " ";
                                        break;
                                    case "STATUS":
                                        status += tokens[i] + " ";
                                        break;
                                    case "SYNTAX":
                                        syntax += tokens[i] + " ";
                                        break;
                                    case "DESCRIPTION":
                                        inDQuote = true;
                                        description += tokens[i] + " ";
                                        if (tokens[i].EndsWith("\"")) {
                                            inDQuote = false;
                                            lastKeyword = String.Empty;
                                        }
                                        break;
                                    case "REFERENCE":
                                        inDQuote = true;
                                        reference += tokens[i] + " ";
                                        if (tokens[i].EndsWith("\"")) {
                                            inDQuote = false;
                                            lastKeyword = String.Empty;
                                        }
                                        break;
                                    case "::=":
                                        if (tokens[i] != "}") {
                                            definition += tokens[i] + " ";
                                        } else {
                                            // Status is parsed here directly and
                                            // case-insensitively, without the title-case check
                                            // used for object types; failure leaves Uninitialized.
                                            Status convertedStatus = Status.Uninitialized;
                                            if (status.Length != 0) {
                                                try {
                                                    convertedStatus = (Status)Enum.Parse(typeof(Status), status, true);
                                                } catch { }
                                            }
                                            lastKeyword = String.Empty;
                                            isObjectGroup = false;
                                            onObjectGroupFound(null, new ObjectGroupEventArgs(name.Trim(), objects.Trim(), notifications.Trim(), convertedStatus,
                                                reference.Trim(), description.Trim(separators), definition.Trim(seper2), moduleName.Trim()));
                                            definition = reference = description = syntax = notifications = objects = status = name = String.Empty;
                                        }
                                        break;
                                }
                            }
                        } else if (tokens[i] == "OBJECT-TYPE") {
                            if (tokens.Length <= i + 1 || tokens[i + 1] != "MACRO") {
                                isObjectType = true;
                                name = lastToken;
                            }
                        } else if (tokens[i] == "NOTIFICATION-TYPE") {
                            if (tokens.Length <= i + 1 || tokens[i + 1] != "MACRO") {
                                isNotificationType = true;
                                name = lastToken;
                            }
                        } else if (tokens[i] == "TRAP-TYPE") {
                            isTrapType = true;
                            name = lastToken;
                        } else if (tokens[i] == "OBJECT-IDENTIFIER") {
                            objectIdentifier = lastToken;
                        } else if (tokens.Length > i + 1 && tokens[i] == "OBJECT" && tokens[i + 1] == "IDENTIFIER") {
                            objectIdentifier = lastToken;
                            i++;
                        } else if (tokens[i] == "OBJECT-GROUP" || tokens[i] == "NOTIFICATION-GROUP" || tokens[i] == "NOTIFICATIONS-GROUP") {
                            isObjectGroup = true;
                            name = lastToken;
                        } else if (tokens[i] == "MODULE-IDENTITY" || tokens[i] == "MODULE-COMPLIANCE" || tokens[i] == "OBJECT-IDENTITY" || tokens[i] == "AGENT-CAPABILITIES") {
                            convention = lastToken;
                        } else if (tokens[i] == "DEFINITIONS" && !inComment && !inDQuote) {
                            moduleName = moduleName.Trim();
                            onModuleFound(null, new ImportsEventArgs(null, null, moduleName));
                            awaitingBegin = true;
                            findModuleName = false;
                        } else if (tokens[i] == "::=" && !awaitingBegin) {
                            name = lastToken;
                            isTextualConvention = true;
                        }
                    }
                    // lastToken is not updated inside comments, imports or macros, so words there
                    // never become the name of a following construct.
                    if (!inComment && !isImport && !inMacro && tokens[i] != " " && tokens[i] != "\t" && tokens[i] != String.Empty) {
                        lastToken = tokens[i];
                    }
                }                
            }
        } catch (Exception exe) {
            // Every failure, including one thrown by a handler, is rethrown with the module name
            // and the number of lines read so far.
            throw new Exception("Fatal parser error in " + moduleName + " on line: " + lineCount.ToString(), exe);
        }
    }
}
