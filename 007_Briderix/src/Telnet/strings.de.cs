/*
 * Maps named message keys to localized strings through one ResourceManager that is created on
 * first use and bound to this assembly's embedded resources. Every static property below passes
 * its key and the shared culture override to ResourceManager.GetString, so reading any property
 * creates the manager if it does not exist yet. Setting Culture changes the culture for all later
 * lookups on any thread. Leaving it null lets each lookup use the calling thread's
 * CurrentUICulture. No call order is required.
 */
namespace Briderix.Telnet
{
    /// <summary>
    ///   Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
    /// </summary>
    // Diese Klasse wurde von der StronglyTypedResourceBuilder automatisch generiert
    // -Klasse über ein Tool wie ResGen oder Visual Studio automatisch generiert.
    // Um einen Member hinzuzufügen oder zu entfernen, bearbeiten Sie die ".ResX"-Datei und führen dann ResGen
    // mit der /str-Option erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class strings
    {

        /// <summary>
        /// Cached manager shared by all properties; it stays null until the ResourceManager getter
        /// first runs, and is reused for every lookup after that.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Culture override handed to every GetString call; it stays null unless Culture is set,
        /// and a null culture makes GetString use the current thread's CurrentUICulture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        /// <summary>
        /// The constructor does nothing because every member is static and is reached through the
        /// type name.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal strings()
        {
        }

        /// <summary>
        ///  Gibt die zwischengespeicherte ResourceManager-Instanz zurück, die von dieser Klasse verwendet wird.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // The manager is built on the first property read, not when the type loads, so no
                // resource work happens until a string is actually needed.
                if ((resourceMan == null))
                {
                    // The base name must match the embedded resource name
                    // "Briderix.Telnet.strings", or every lookup returns null.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Briderix.Telnet.strings", typeof(strings).Assembly);
                    // Once the field holds the manager, later reads skip the construction above
                    // and return this same instance.
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Setzt für alle Ressourcenlookups die CurrentUICulture-Eigenschaft des aktuellen
        ///   Threads außer Kraft.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                // Returns null unless a culture was assigned earlier, which means lookups follow
                // the thread's CurrentUICulture.
                return resourceCulture;
            }
            set
            {
                // The field is static, so the new culture applies to the lookups of every thread
                // from then on. Assigning null restores the per-thread CurrentUICulture behaviour.
                resourceCulture = value;
            }
        }


        /// <summary>
        /// From here on, each property looks up a key spelled exactly like its own name. The one
        /// exception is SeekingExceptionText, whose key starts with a lower-case letter.
        /// </summary>
        internal static string AppendingIncompatibleArchive
        {
            get
            {
                // GetString tries the chosen culture first, then falls back through its parent
                // cultures to the neutral resources. It returns null when none of the resource
                // sets it finds holds the key, so callers may receive null rather than text.
                return ResourceManager.GetString("AppendingIncompatibleArchive", resourceCulture);
            }
        }

        internal static string AppendingIncompatibleFull
        {
            get
            {
                return ResourceManager.GetString("AppendingIncompatibleFull", resourceCulture);
            }
        }

        /// <summary>
        /// Like every property here, this returns a new lookup result on each read; nothing is
        /// cached per key beyond what the ResourceManager itself keeps.
        /// </summary>
        internal static string AuthenticationFailed
        {
            get
            {
                return ResourceManager.GetString("AuthenticationFailed", resourceCulture);
            }
        }

        internal static string BadHeader
        {
            get
            {
                return ResourceManager.GetString("BadHeader", resourceCulture);
            }
        }

        internal static string BadParent
        {
            get
            {
                return ResourceManager.GetString("BadParent", resourceCulture);
            }
        }

        internal static string BadPart
        {
            get
            {
                return ResourceManager.GetString("BadPart", resourceCulture);
            }
        }

        internal static string CouldntParseAddress
        {
            get
            {
                return ResourceManager.GetString("CouldntParseAddress", resourceCulture);
            }
        }

        internal static string DnsException
        {
            get
            {
                return ResourceManager.GetString("DnsException", resourceCulture);
            }
        }

        internal static string ExplicitNotSupported
        {
            get
            {
                return ResourceManager.GetString("ExplicitNotSupported", resourceCulture);
            }
        }

        internal static string Http200NotReceived
        {
            get
            {
                return ResourceManager.GetString("Http200NotReceived", resourceCulture);
            }
        }

        internal static string IdleNotSupported
        {
            get
            {
                return ResourceManager.GetString("IdleNotSupported", resourceCulture);
            }
        }

        internal static string ImapInvalidAuthentication
        {
            get
            {
                return ResourceManager.GetString("ImapInvalidAuthentication", resourceCulture);
            }
        }

        internal static string InvalidMonth
        {
            get
            {
                return ResourceManager.GetString("InvalidMonth", resourceCulture);
            }
        }

        internal static string InvalidRecipientParameter
        {
            get
            {
                return ResourceManager.GetString("InvalidRecipientParameter", resourceCulture);
            }
        }

        internal static string ListEntryInvalid
        {
            get
            {
                return ResourceManager.GetString("ListEntryInvalid", resourceCulture);
            }
        }

        internal static string ListEntryNoMonth
        {
            get
            {
                return ResourceManager.GetString("ListEntryNoMonth", resourceCulture);
            }
        }

        /// <summary>
        /// Twelve Listing month properties, Jan through Dec, are declared in alphabetical order of
        /// their names rather than calendar order; each one reads its own key.
        /// </summary>
        internal static string ListingApr
        {
            get
            {
                return ResourceManager.GetString("ListingApr", resourceCulture);
            }
        }

        internal static string ListingAug
        {
            get
            {
                return ResourceManager.GetString("ListingAug", resourceCulture);
            }
        }

        internal static string ListingDec
        {
            get
            {
                return ResourceManager.GetString("ListingDec", resourceCulture);
            }
        }

        internal static string ListingFeb
        {
            get
            {
                return ResourceManager.GetString("ListingFeb", resourceCulture);
            }
        }

        internal static string ListingJan
        {
            get
            {
                return ResourceManager.GetString("ListingJan", resourceCulture);
            }
        }

        internal static string ListingJul
        {
            get
            {
                return ResourceManager.GetString("ListingJul", resourceCulture);
            }
        }

        internal static string ListingJun
        {
            get
            {
                return ResourceManager.GetString("ListingJun", resourceCulture);
            }
        }

        internal static string ListingMar
        {
            get
            {
                return ResourceManager.GetString("ListingMar", resourceCulture);
            }
        }

        internal static string ListingMay
        {
            get
            {
                return ResourceManager.GetString("ListingMay", resourceCulture);
            }
        }

        internal static string ListingNov
        {
            get
            {
                return ResourceManager.GetString("ListingNov", resourceCulture);
            }
        }

        internal static string ListingOct
        {
            get
            {
                return ResourceManager.GetString("ListingOct", resourceCulture);
            }
        }

        internal static string ListingSep
        {
            get
            {
                return ResourceManager.GetString("ListingSep", resourceCulture);
            }
        }

        /// <summary>
        /// ListingTotal uses the same Listing prefix as the month keys, but it is a separate entry
        /// looked up by its own name.
        /// </summary>
        internal static string ListingTotal
        {
            get
            {
                return ResourceManager.GetString("ListingTotal", resourceCulture);
            }
        }

        internal static string MailboxAddImapMessage
        {
            get
            {
                return ResourceManager.GetString("MailboxAddImapMessage", resourceCulture);
            }
        }

        internal static string MailboxEmpty
        {
            get
            {
                return ResourceManager.GetString("MailboxEmpty", resourceCulture);
            }
        }

        internal static string MailboxRemove
        {
            get
            {
                return ResourceManager.GetString("MailboxRemove", resourceCulture);
            }
        }

        internal static string MailboxRemoveAt
        {
            get
            {
                return ResourceManager.GetString("MailboxRemoveAt", resourceCulture);
            }
        }

        internal static string MailboxUnselectable
        {
            get
            {
                return ResourceManager.GetString("MailboxUnselectable", resourceCulture);
            }
        }

        internal static string MailInvalidAuthentication
        {
            get
            {
                return ResourceManager.GetString("MailInvalidAuthentication", resourceCulture);
            }
        }

        internal static string MessageExpunged
        {
            get
            {
                return ResourceManager.GetString("MessageExpunged", resourceCulture);
            }
        }

        /// <summary>
        /// The trailing digit is part of the key name, so the resource entry must end in the same
        /// digit for the lookup to succeed.
        /// </summary>
        internal static string MessageSequence0
        {
            get
            {
                return ResourceManager.GetString("MessageSequence0", resourceCulture);
            }
        }

        internal static string MissingDigitalSignature
        {
            get
            {
                return ResourceManager.GetString("MissingDigitalSignature", resourceCulture);
            }
        }

        internal static string MissingReference
        {
            get
            {
                return ResourceManager.GetString("MissingReference", resourceCulture);
            }
        }

        internal static string ModifierRequired
        {
            get
            {
                return ResourceManager.GetString("ModifierRequired", resourceCulture);
            }
        }

        internal static string MultipartSignedError
        {
            get
            {
                return ResourceManager.GetString("MultipartSignedError", resourceCulture);
            }
        }

        internal static string NoApop
        {
            get
            {
                return ResourceManager.GetString("NoApop", resourceCulture);
            }
        }

        internal static string NoCertificate
        {
            get
            {
                return ResourceManager.GetString("NoCertificate", resourceCulture);
            }
        }

        internal static string NoFrom
        {
            get
            {
                return ResourceManager.GetString("NoFrom", resourceCulture);
            }
        }

        internal static string NoMailboxSelected
        {
            get
            {
                return ResourceManager.GetString("NoMailboxSelected", resourceCulture);
            }
        }

        internal static string NoMatch
        {
            get
            {
                return ResourceManager.GetString("NoMatch", resourceCulture);
            }
        }

        internal static string NoRecipients
        {
            get
            {
                return ResourceManager.GetString("NoRecipients", resourceCulture);
            }
        }

        internal static string NoSigningCertificate
        {
            get
            {
                return ResourceManager.GetString("NoSigningCertificate", resourceCulture);
            }
        }

        internal static string NotAttachment
        {
            get
            {
                return ResourceManager.GetString("NotAttachment", resourceCulture);
            }
        }

        internal static string NotAuthenticated
        {
            get
            {
                return ResourceManager.GetString("NotAuthenticated", resourceCulture);
            }
        }

        internal static string NoValidRecipients
        {
            get
            {
                return ResourceManager.GetString("NoValidRecipients", resourceCulture);
            }
        }

        internal static string OnePartOnly
        {
            get
            {
                return ResourceManager.GetString("OnePartOnly", resourceCulture);
            }
        }

        internal static string ParentOfChildNotFound
        {
            get
            {
                return ResourceManager.GetString("ParentOfChildNotFound", resourceCulture);
            }
        }

        internal static string PassiveCommandsFailed
        {
            get
            {
                return ResourceManager.GetString("PassiveCommandsFailed", resourceCulture);
            }
        }

        internal static string PassiveRequired
        {
            get
            {
                return ResourceManager.GetString("PassiveRequired", resourceCulture);
            }
        }

        internal static string PathCannotAbsolute
        {
            get
            {
                return ResourceManager.GetString("PathCannotAbsolute", resourceCulture);
            }
        }

        internal static string PipelineSendFailed
        {
            get
            {
                return ResourceManager.GetString("PipelineSendFailed", resourceCulture);
            }
        }

        internal static string PopInvalidAuthentication
        {
            get
            {
                return ResourceManager.GetString("PopInvalidAuthentication", resourceCulture);
            }
        }

        internal static string PropertyNullOrEmpty
        {
            get
            {
                return ResourceManager.GetString("PropertyNullOrEmpty", resourceCulture);
            }
        }

        internal static string ReadToCountInnerException
        {
            get
            {
                return ResourceManager.GetString("ReadToCountInnerException", resourceCulture);
            }
        }

        internal static string ReadToCountSocketClosed
        {
            get
            {
                return ResourceManager.GetString("ReadToCountSocketClosed", resourceCulture);
            }
        }

        internal static string ReadToDelimiterInnerException
        {
            get
            {
                return ResourceManager.GetString("ReadToDelimiterInnerException", resourceCulture);
            }
        }

        internal static string ReadToDelimiterSocketClosed
        {
            get
            {
                return ResourceManager.GetString("ReadToDelimiterSocketClosed", resourceCulture);
            }
        }

        internal static string ReadToEndInnerException
        {
            get
            {
                return ResourceManager.GetString("ReadToEndInnerException", resourceCulture);
            }
        }

        internal static string RequestResponseException
        {
            get
            {
                return ResourceManager.GetString("RequestResponseException", resourceCulture);
            }
        }

        internal static string SearchTermNull
        {
            get
            {
                return ResourceManager.GetString("SearchTermNull", resourceCulture);
            }
        }

        /// <summary>
        /// The property name starts with an upper-case S, while the key it passes starts with a
        /// lower-case s.
        /// </summary>
        internal static string SeekingExceptionText
        {
            get
            {
                // ResourceManager matches keys case-sensitively unless IgnoreCase is set, so the
                // resource entry must be named with the lower-case first letter exactly as passed
                // here; renaming it to match the property would make this lookup return null.
                return ResourceManager.GetString("seekingExceptionText", resourceCulture);
            }
        }

        internal static string SentCommandFailed
        {
            get
            {
                return ResourceManager.GetString("SentCommandFailed", resourceCulture);
            }
        }

        internal static string ServerClosed
        {
            get
            {
                return ResourceManager.GetString("ServerClosed", resourceCulture);
            }
        }

        internal static string SmtpInvalidAuthentication
        {
            get
            {
                return ResourceManager.GetString("SmtpInvalidAuthentication", resourceCulture);
            }
        }

        /// <summary>
        /// The Socks4 and Socks5 message properties follow the same pattern: each key equals its
        /// property name, and each is read with the shared culture override.
        /// </summary>
        internal static string Socks4IdInvalid
        {
            get
            {
                return ResourceManager.GetString("Socks4IdInvalid", resourceCulture);
            }
        }

        internal static string Socks4NoIdentd
        {
            get
            {
                return ResourceManager.GetString("Socks4NoIdentd", resourceCulture);
            }
        }

        internal static string Socks4RequestFailed
        {
            get
            {
                return ResourceManager.GetString("Socks4RequestFailed", resourceCulture);
            }
        }

        internal static string Socks5AddressTypeNotSupported
        {
            get
            {
                return ResourceManager.GetString("Socks5AddressTypeNotSupported", resourceCulture);
            }
        }

        internal static string Socks5AuthenticationFailed
        {
            get
            {
                return ResourceManager.GetString("Socks5AuthenticationFailed", resourceCulture);
            }
        }

        internal static string Socks5CommandNotSupported
        {
            get
            {
                return ResourceManager.GetString("Socks5CommandNotSupported", resourceCulture);
            }
        }

        internal static string Socks5ConnectionNotAllowed
        {
            get
            {
                return ResourceManager.GetString("Socks5ConnectionNotAllowed", resourceCulture);
            }
        }

        internal static string Socks5ConnectionRefused
        {
            get
            {
                return ResourceManager.GetString("Socks5ConnectionRefused", resourceCulture);
            }
        }

        internal static string Socks5GeneralFailure
        {
            get
            {
                return ResourceManager.GetString("Socks5GeneralFailure", resourceCulture);
            }
        }

        internal static string Socks5HostUnreachable
        {
            get
            {
                return ResourceManager.GetString("Socks5HostUnreachable", resourceCulture);
            }
        }

        internal static string Socks5NetworkUnreachable
        {
            get
            {
                return ResourceManager.GetString("Socks5NetworkUnreachable", resourceCulture);
            }
        }

        internal static string Socks5TTLExpired
        {
            get
            {
                return ResourceManager.GetString("Socks5TTLExpired", resourceCulture);
            }
        }

        internal static string Socks5UnassignedError
        {
            get
            {
                return ResourceManager.GetString("Socks5UnassignedError", resourceCulture);
            }
        }

        internal static string Socks5UserPassRejected
        {
            get
            {
                return ResourceManager.GetString("Socks5UserPassRejected", resourceCulture);
            }
        }

        internal static string Socks5UserPassRequired
        {
            get
            {
                return ResourceManager.GetString("Socks5UserPassRequired", resourceCulture);
            }
        }

        internal static string StoreTypeReplaceRequired
        {
            get
            {
                return ResourceManager.GetString("StoreTypeReplaceRequired", resourceCulture);
            }
        }

        internal static string UnableToParseResponse
        {
            get
            {
                return ResourceManager.GetString("UnableToParseResponse", resourceCulture);
            }
        }

        /// <summary>
        /// The EOF letters in this key are upper-case, and the entry in the resources must match
        /// that spelling exactly, because a difference in case makes the lookup return null.
        /// </summary>
        internal static string UnexpectedEOF
        {
            get
            {
                return ResourceManager.GetString("UnexpectedEOF", resourceCulture);
            }
        }

        internal static string Unterminated
        {
            get
            {
                return ResourceManager.GetString("Unterminated", resourceCulture);
            }
        }

        internal static string UseAdd
        {
            get
            {
                return ResourceManager.GetString("UseAdd", resourceCulture);
            }
        }

        internal static string UuencodeMissingFilename
        {
            get
            {
                return ResourceManager.GetString("UuencodeMissingFilename", resourceCulture);
            }
        }

        /// <summary>
        /// This last property behaves like the rest: a missing key yields null, and a changed
        /// Culture affects its next read.
        /// </summary>
        internal static string ValueNullOrEmpty
        {
            get
            {
                return ResourceManager.GetString("ValueNullOrEmpty", resourceCulture);
            }
        }
    }
}
