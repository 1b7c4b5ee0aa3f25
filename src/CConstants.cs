/*
 * Holds user-facing texts as public static string fields of CStringConstants: German app
 * descriptions, an English privacy policy, a German data-protection statement, and German labels
 * for permission lists and support. Each value is a plain literal with no format placeholders, so
 * it reads exactly as written. The fields are static but neither const nor readonly. Any code can
 * therefore assign a new value at runtime, and every later read sees that value. A const, by
 * contrast, would be copied into calling assemblies at compile time.
 */
using System;

namespace VTA
{
    public partial class CStringConstants
    {
        #region Messages

        /// <summary>
        /// The number in each name (005, 006, 007, then 129 onward) rises through the file, and the
        /// suffix after it names the text. These first three German texts are single long literals,
        /// each held whole in one field rather than split into parts.
        /// </summary>
        public static string STRING_CONST_005_lblAppprove = "Diese App verwendet die Funktionen aus KI Projekten, die unter dem Begriff ASF-D | APPROVE bekannt sind:";

        public static string STRING_CONST_006_lblbBilderDownload = "Laden Sie Bilder aus dem Internet und speichern diese als Lektionen auf Ihrem Gerät ab. ";

        /// <summary>
        /// The counts of verbs and exercises in this text are part of the literal. Nothing here
        /// derives them from data, so they stay as written if the number of available items
        /// changes.
        /// </summary>
        public static string STRING_CONST_007_lblApp36Text = "Das Vokabeltrainer Taucha bietet Ihnen zusätzlich einige Verben die lernen, deutsche Verben an das passende Bild zuzuordnen. Alle 36 Verben stehen Ihnen kostenfrei zur Verfügung. Mit der APP36 Premium-Version erhalten Sie neben 108 weiteren Verben auch die Möglichkeit 30 Grammatikübungen zu den Kapiteln Artikel der Substantive und Verben durchzuführen und Ihren Stand zu erfahren:";

        /// <summary>
        /// The English policy runs from 129 to 152 and keeps headings and body paragraphs in
        /// separate fields. For example, 134 is a heading and 135 holds its paragraph, so the two
        /// can be read and changed independently.
        /// </summary>
        public static string STRING_CONST_129_lblSeitePrivacyHeadline = "Privacy Policy";
        public static string STRING_CONST_130_lblSeitePrivacy1 = "Last updated on Nov 23, 2021";
        public static string STRING_CONST_131_lblSeitePrivacy2 = "We provide information and background information about our policies regarding the collection, use and disclosure of Personal Information when you use Service.";
        public static string STRING_CONST_132_lblSeitePrivacy3 = "By using the Service, you agree to the collection and use of information in accordance with this policy. Any Personal Information we collect will be used to provide and improve the Service. We will not use or disclose your information to anyone other than in accordance with this Privacy Policy.";
        public static string STRING_CONST_133_lblSeitePrivacy4 = "The terms used in this Privacy Policy have the same meaning as in our Terms and Conditions.";
        public static string STRING_CONST_134_lblSeitePrivacy5 = "Information Collection and Use";
        public static string STRING_CONST_135_lblSeitePrivacy6 = "We collect the following information. If you provide us with the following data, this may be an option or a necessary condition to fulfill the desired purpose. In some cases, your data may also be collected automatically. You do not have to provide your data. However, this may be necessary to accomplish certain tasks. Should you not provide your data for technical reasons, functions may be limited or impossible.";
        /// <summary>
        /// The legal reference inside this paragraph is ordinary text and has no meaning for the
        /// code.
        /// </summary>
        public static string STRING_CONST_136_lblSeitePrivacy7 = "We need your consent (Art. 6 par. 1 lit. a GDPR) to be able to carry out the processing stated below. Your data will be processed solely on the basis of this consent if no other legal grounds are required. The consent is voluntarily and may be revoked at any time with effect for the future. You may state your revocation in text form (e. g. by e-mail).";
        public static string STRING_CONST_137_lblSeitePrivacy8 = "Collected Data";
        public static string STRING_CONST_138_lblSeitePrivacy9 = "Personal Data";
        public static string STRING_CONST_139_lblSeitePrivacy10 = "(Personally Identifiable Information)";
        public static string STRING_CONST_140_lblSeitePrivacy11 = "When you use the Services or when you otherwise Process Personal Data, you may be asked to provide certain Personal Data.";
        public static string STRING_CONST_141_lblSeitePrivacy12 = "Log Data";
        public static string STRING_CONST_142_lblSeitePrivacy13 = "For errors and log data, we are using third party services.";
        /// <summary>
        /// Holds the same text as STRING_CONST_141_lblSeitePrivacy12. The two are independent
        /// fields, so editing one leaves the other unchanged.
        /// </summary>
        public static string STRING_CONST_143_lblSeitePrivacy14 = "Log Data";
        public static string STRING_CONST_144_lblSeitePrivacy15 = "We may also collect information that your device sends whenever you use the Service. This Log Data may include information such as your device's Internet Protocol (\"IP\") address, device name, operating system version, the configuration of the app when utilizing the Service, the time and date of your use of the Service, and other statistics.";
        public static string STRING_CONST_145_lblSeitePrivacy16 = "Cookies";
        public static string STRING_CONST_146_lblSeitePrivacy17 = "The Service does not use cookies";
        public static string STRING_CONST_147_lblSeitePrivacy18 = "Service Providers";
        public static string STRING_CONST_148_lblSeitePrivacy19 = "We do not share any personally identifiable information with third-parties";
        public static string STRING_CONST_149_lblSeitePrivacy20 = "Security";
        public static string STRING_CONST_150_lblSeitePrivacy21 = "The security of your Personal Data is important to us, but remember that no method of transmission over the Internet, or method of electronic storage, is 100% secure. While we strive to use commercially acceptable means to protect your Personal Data, we cannot guarantee its absolute security. No measurements are currently active.";
        public static string STRING_CONST_151_lblSeitePrivacy22 = "Links to Other Sites";
        public static string STRING_CONST_152_lblSeitePrivacy23 = "Our Service may contain links to other sites. If you click on a third-party link, you will be directed to that site. Note that these external sites are not operated by us. Therefore, we strongly advise you to review the Privacy Policy of these sites. We have no control over, and assume no responsibility for the content, privacy policies, or practices of any third-party sites or services.";


        /// <summary>
        /// The German statement runs from 153 to 174. Like the English policy, it is split into
        /// heading fields followed by paragraph or item fields.
        /// </summary>
        public static string STRING_CONST_153_lblSeiteDatenschutzHeadline = "Datenschutzerklärung";
        public static string STRING_CONST_154_lblSeiteDatenschutz1 = "Wer wir sind und wie Sie mit uns in Verbindung treten können";
        /// <summary>
        /// This field and 157 end in a colon and a space, so each forms a label whose value is the
        /// field right after it. From 162 to 165, label and value are joined in a single string
        /// instead.
        /// </summary>
        public static string STRING_CONST_155_lblSeiteDatenschutz2 = "Verantwortliche Stelle: ";
        public static string STRING_CONST_156_lblSeiteDatenschutz3 = "Musterfirma Lernsoftware AG";
        public static string STRING_CONST_157_lblSeiteDatenschutz4 = "E-Mail Adresse: ";
        public static string STRING_CONST_158_lblSeiteDatenschutz5 = "info@musterfirma.example";
        public static string STRING_CONST_159_lblSeiteDatenschutz6 = "Name und Anschrift des Verantwortlichen";
        public static string STRING_CONST_160_lblSeiteDatenschutz7 = "Der Verantwortliche im Sinne der Datenschutz-Grundverordnung (DSGVO) und anderer nationaler Datenschutzgesetze der Mitgliedsstaaten sowie sonstiger datenschutzrechtlicher Bestimmungen ist:";
        /// <summary>
        /// Same text as 156, kept as a separate copy; changing one does not affect the other.
        /// </summary>
        public static string STRING_CONST_161_lblSeiteDatenschutz8 = "Musterfirma Lernsoftware AG";
        public static string STRING_CONST_162_lblSeiteDatenschutz9 = "Name des Verantwortlichen: Mustermann, Max";
        public static string STRING_CONST_163_lblSeiteDatenschutz10 = "Webseite: https://www.musterfirma.example";
        public static string STRING_CONST_164_lblSeiteDatenschutz11 = "Telefon: 0123-45 67 89-0";
        public static string STRING_CONST_165_lblSeiteDatenschutz12 = "E-Mail: info@musterfirma.example";
        /// <summary>
        /// In the processing overview, each heading is followed by its items: 168 by 169 and 170,
        /// 171 by 172, and 173 by 174.
        /// </summary>
        public static string STRING_CONST_166_lblSeiteDatenschutz13 = "Übersicht der Verarbeitungen";
        public static string STRING_CONST_167_lblSeiteDatenschutz14 = "Die nachfolgende Übersicht fasst die Arten der verarbeiteten Daten und die Zwecke ihrer Verarbeitung zusammen und verweist auf die betroffenen Personen.";
        public static string STRING_CONST_168_lblSeiteDatenschutz15 = "Arten der verarbeiteten Daten";
        public static string STRING_CONST_169_lblSeiteDatenschutz16 = "Inventardaten";
        public static string STRING_CONST_170_lblSeiteDatenschutz17 = "Personenstammdaten.";
        public static string STRING_CONST_171_lblSeiteDatenschutz18 = "Zwecke der Verarbeitung";
        public static string STRING_CONST_172_lblSeiteDatenschutz19 = "Erbringung vertraglicher Leistungen und Service.";
        public static string STRING_CONST_173_lblSeiteDatenschutz20 = "Rechtsgrundlagen";
        public static string STRING_CONST_174_lblSeiteDatenschutz21 = "Vertragserfüllung und vorvertragliche Anfragen (Art. 6 Abs. 1 S. 1 lit. b. DSGVO).";

        /// <summary>
        /// German headings for the Android and Apple permission lists, kept as two fields so each
        /// platform has its own text.
        /// </summary>
        public static string STRING_CONST_175_lblPermissionsAndroid = "Zugriffsgenehmigungen laut Google Play";
        public static string STRING_CONST_176_lblPermissionsApple = "Zugriffsgenehmigungen laut www.apple.com";

        /// <summary>
        /// German label text for the support contact entry.
        /// </summary>
        public static string STRING_CONST_177_lblMailtoSupport = "Support bei Fragen oder Problemen";
        #endregion

    }
}
