/*
 * Translates UI strings by looking them up in per-language dictionaries loaded from the
 * MetaTranslation table. A lookup falls back to the default language and then to the key itself.
 * Init must run first: it reads DefaultLanguage and SystemLanguages from MetaModel, then for an
 * HTTP request picks the thread culture and writes it back to cookies, and then fills Translations
 * if it is still null. Lookups key on the two-letter language of the calling thread's culture, so
 * the same key can give different text on different threads. Resources exposes fixed keys wrapped
 * in the "##" marker, and ReplaceSubstring translates each marked span inside a larger text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Web;
using TelnoTia.Db.Properties;
using System.Data;
using System.Threading;

namespace TelnoTia.Db
{
    public static class MultiLanguageUtils
    {
        /// <summary>
        /// Marker around translation keys: Resources passes keys such as "##Add##", and
        /// TryThreadCultureString adds the marker to a bare key before the lookup.
        /// </summary>
        public static readonly string MagicString = "##";

        /// <summary>
        /// Looks up an exact key in the current language's dictionary. The default language is
        /// tried only when the current language has no dictionary at all, not when one key is
        /// missing from an existing language. For example, culture "de" with a dictionary that
        /// lacks the key returns the source unchanged, even if the default language has a
        /// translation.
        /// </summary>
        public static string ThreadCultureString(string source)
        {
            if (source == null) return null;
            // Before Init has filled Translations, text passes through unchanged.
            if (Translations == null) return source;
            Dictionary<string, string> ltrans;
            Translations.TryGetValue(CurrentLanguage, out ltrans);

            if (ltrans == null) // try default language
            {
                // DefaultLanguage throws if Init has not read it from MetaModel. Its stored value
                // must match the lower-cased dictionary keys built by FillTranslations, because
                // this lookup is case-sensitive.
                Translations.TryGetValue(DefaultLanguage, out ltrans);
                if (ltrans == null)
                    return source;
            }

            string res;
            ltrans.TryGetValue(source, out res);
            // A missing key returns the key itself, including its "##" markers, so untranslated
            // Resources values show up as "##Name##".
            return res ?? source;
        }

        /// <summary>
        /// Same lookup as ThreadCultureString, but it takes a bare key and wraps it in "##" first.
        /// On any miss it returns the text with every "##" removed. For example, "Save" looks up
        /// "##Save##" and returns "Save" when no translation exists, while "a##b" becomes
        /// "##a##b##" and comes back as "ab".
        /// </summary>
        public static string TryThreadCultureString(string source)
        { 
            if (source == null) return null;
            if (Translations == null) return source;
            source = MagicString + source + MagicString;
            Dictionary<string, string> ltrans;
            Translations.TryGetValue(CurrentLanguage, out ltrans);

            if (ltrans == null) // try default language
            {
                Translations.TryGetValue(DefaultLanguage, out ltrans);
                if (ltrans == null)
                    return source.Replace(MagicString, String.Empty);
            }

            string res;
            ltrans.TryGetValue(source, out res);
            return res ?? source.Replace(MagicString, String.Empty);
        }

        /// <summary>
        /// Each property does a fresh lookup in the calling thread's culture at the moment it is
        /// read, so a value read once reflects only that thread and that moment.
        /// </summary>
        public static class Resources
        {
            public static string SendMessage { get { return ThreadCultureString("##SendMessage##"); } }
            public static string SelectValue { get { return ThreadCultureString("##SelectValue##"); } }
            public static string Add { get { return ThreadCultureString("##Add##"); } }
            public static string AMAccess { get { return ThreadCultureString("##AMAccess##"); } }
            public static string AMAddMoveRules { get { return ThreadCultureString("##AMAddMoveRules##"); } }
            public static string AMAgreement { get { return ThreadCultureString("##AMAgreement##"); } }
            public static string AMDefaultRights { get { return ThreadCultureString("##AMDefaultRights##"); } }
            public static string AMDocuments { get { return ThreadCultureString("##AMDocuments##"); } }
            public static string AMElements { get { return ThreadCultureString("##AMElements##"); } }
            public static string AMFields { get { return ThreadCultureString("##AMFields##"); } }
            public static string AMHide { get { return ThreadCultureString("##AMHide##"); } }
            public static string AMMoveRules { get { return ThreadCultureString("##AMMoveRules##"); } }
            public static string AMOptional { get { return ThreadCultureString("##AMOptional##"); } }
            public static string AMOtherRoles { get { return ThreadCultureString("##AMOtherRoles##"); } }
            public static string AMOtherUsers { get { return ThreadCultureString("##AMOtherUsers##"); } }
            public static string AMPoints { get { return ThreadCultureString("##AMPoints##"); } }
            public static string AMPhases { get { return ThreadCultureString("##AMPhases##"); } }
            public static string AMRead { get { return ThreadCultureString("##AMRead##"); } }
            public static string AMRequired { get { return ThreadCultureString("##AMRequired##"); } }
            public static string AMRoles { get { return ThreadCultureString("##AMRoles##"); } }
            public static string AMSelectEntity { get { return ThreadCultureString("##AMSelectEntity##"); } }
            public static string AMSelectPhase { get { return ThreadCultureString("##AMSelectPhase##"); } }
            public static string AMWOPhase { get { return ThreadCultureString("##AMWOPhase##"); } }
            public static string AMWrite { get { return ThreadCultureString("##AMWrite##"); } }
            public static string ASPXAccess { get { return ThreadCultureString("##ASPXAccess##"); } }
            public static string ASPXAccessMatrix { get { return ThreadCultureString("##ASPXAccessMatrix##"); } }
            public static string ASPXAccessMatrixRules { get { return ThreadCultureString("##ASPXAccessMatrixRules##"); } }
            public static string ASPXChangeRequest { get { return ThreadCultureString("##ASPXChangeRequest##"); } }
            public static string ASPXChat { get { return ThreadCultureString("##ASPXChat##"); } }
            public static string ASPXCustomProperties { get { return ThreadCultureString("##ASPXCustomProperties##"); } }
            public static string ASPXDocuments { get { return ThreadCultureString("##ASPXDocuments##"); } }
            public static string ASPXEntities { get { return ThreadCultureString("##ASPXEntities##"); } }
            public static string ASPXFind { get { return ThreadCultureString("##ASPXFind##"); } }
            public static string ASPXFindTooltip { get { return ThreadCultureString("##ASPXFindTooltip##"); } }
            public static string ASPXGroups { get { return ThreadCultureString("##ASPXGroups##"); } }
            public static string ASPXHome { get { return ThreadCultureString("##ASPXHome##"); } }
            public static string ASPXLanguage { get { return ThreadCultureString("##ASPXLanguage##"); } }
            public static string ASPXLocalProfileSettings { get { return ThreadCultureString("##ASPXLocalProfileSettings##"); } }
            public static string ASPXLogout { get { return ThreadCultureString("##ASPXLogout##"); } }
            public static string ASPXLicenseExpired { get { return ThreadCultureString("##ASPXLicenseExpired##"); } }
            public static string ASPXLicenseInvalid { get { return ThreadCultureString("##ASPXLicenseInvalid##"); } }
            public static string ASPXLicenseExpire { get { return ThreadCultureString("##ASPXLicenseExpire##"); } }
            public static string ASPXMail { get { return ThreadCultureString("##ASPXMail##"); } }
            public static string ASPXOrgUnit { get { return ThreadCultureString("##ASPXOrgUnit##"); } }
            public static string ASPXPhases { get { return ThreadCultureString("##ASPXPhases##"); } }
            public static string ASPXPoint { get { return ThreadCultureString("##ASPXPoint##"); } }
            public static string ASPXPointTemplate { get { return ThreadCultureString("##ASPXPointTemplate##"); } }
            public static string ASPXPointTemplateQuestion { get { return ThreadCultureString("##ASPXPointTemplateQuestion##"); } }
            public static string ASPXPointType { get { return ThreadCultureString("##ASPXPointType##"); } }
            public static string ASPXReports { get { return ThreadCultureString("##ASPXReports##"); } }
            public static string ASPXReportsEvents { get { return ThreadCultureString("##ASPXReportsEvents##"); } }
            public static string ASPXReportsEventsSchedule { get { return ThreadCultureString("##ASPXReportsEventsSchedule##"); } }
            public static string ASPXReportsForms { get { return ThreadCultureString("##ASPXReportsForms##"); } }
            public static string ASPXReset { get { return ThreadCultureString("##ASPXReset##"); } }
            public static string ASPXReviewCycle { get { return ThreadCultureString("##ASPXReviewCycle##"); } }
            public static string ASPXReviewers { get { return ThreadCultureString("##ASPXReviewers##"); } }
            public static string ASPXRoles { get { return ThreadCultureString("##ASPXRoles##"); } }
            public static string ASPXRule { get { return ThreadCultureString("##ASPXRule##"); } }
            public static string ASPXSystemPerferences { get { return ThreadCultureString("##ASPXSystemPerferences##"); } }
            public static string ASPXUsers { get { return ThreadCultureString("##ASPXUsers##"); } }
            public static string ASPXWidgets { get { return ThreadCultureString("##ASPXWidgets##"); } }
            public static string ASPXYouEnterAs { get { return ThreadCultureString("##ASPXYouEnterAs##"); } }
            public static string Entities { get { return ThreadCultureString("##Entities##"); } }
            public static string Error { get { return ThreadCultureString("##Error##"); } }
            public static string ErrorAttachDocument { get { return ThreadCultureString("##ErrorAttachDocument##"); } }
            public static string ErrorFillField { get { return ThreadCultureString("##ErrorFillField##"); } }
            public static string ErrorFillRole { get { return ThreadCultureString("##ErrorFillRole##"); } }
            public static string ErrorFirstPhase { get { return ThreadCultureString("##ErrorFirstPhase##"); } }
            public static string ErrorIncorrectIncomingParameters { get { return ThreadCultureString("##ErrorIncorrectIncomingParameters##"); } }
            public static string ErrorLastPhase { get { return ThreadCultureString("##ErrorLastPhase##"); } }
            public static string ErrorMovePreviousNotCompleted { get { return ThreadCultureString("##ErrorMovePreviousNotCompleted##"); } }
            public static string ErrorMoveToArchive { get { return ThreadCultureString("##ErrorMoveToArchive##"); } }
            public static string ErrorNotEnoughInfo { get { return ThreadCultureString("##ErrorNotEnoughInfo##"); } }
            public static string ErrorOnlyForFunctionalAdmin { get { return ThreadCultureString("##ErrorOnlyForFunctionalAdmin##"); } }
            public static string ErrorPointMustBeCreated { get { return ThreadCultureString("##ErrorPointMustBeCreated##"); } }
            public static string ErrorPointMustBeFinished { get { return ThreadCultureString("##ErrorPointMustBeFinished##"); } }
            public static string ErrorOnCheckSave { get { return ThreadCultureString("##ErrorOnCheckSave##"); } }
            public static string ErrorTooLongText { get { return ThreadCultureString("##ErrorTooLongText##"); } }
            public static string LocalProfileHidden { get { return ThreadCultureString("##LocalProfileHidden##"); } }
            public static string LocalProfileMode { get { return ThreadCultureString("##LocalProfileMode##"); } }
            public static string LocalProfileRecommended { get { return ThreadCultureString("##LocalProfileRecommended##"); } }
            public static string LocalProfileRequired { get { return ThreadCultureString("##LocalProfileRequired##"); } }
            public static string NotAllowedViews { get { return ThreadCultureString("##NotAllowedViews##"); } }
            public static string NotFoundForm { get { return ThreadCultureString("##NotFoundForm##"); } }
            public static string NotFoundHandler { get { return ThreadCultureString("##NotFoundHandler##"); } }
            public static string Required { get { return ThreadCultureString("##Required##"); } }
            public static string Send { get { return ThreadCultureString("##Send##"); } }
            public static string SystemEntities { get { return ThreadCultureString("##SystemEntities##"); } }
            public static string UserLocked { get { return ThreadCultureString("##UserLocked##"); } }
            public static string UserNotFA { get { return ThreadCultureString("##UserNotFA##"); } }
            public static string UserNotFound { get { return ThreadCultureString("##UserNotFound##"); } }
            public static string ViewAdd { get { return ThreadCultureString("##ViewAdd##"); } }
            public static string ViewClearFilter { get { return ThreadCultureString("##ViewClearFilter##"); } }
            public static string ViewCollapseAll { get { return ThreadCultureString("##ViewCollapseAll##"); } }
            public static string ViewDelete { get { return ThreadCultureString("##ViewDelete##"); } }
            public static string ViewExpandAll { get { return ThreadCultureString("##ViewExpandAll##"); } }
            public static string ViewExport { get { return ThreadCultureString("##ViewExport##"); } }
            public static string ViewExtendFilter { get { return ThreadCultureString("##ViewExtendFilter##"); } }
            public static string ViewFind { get { return ThreadCultureString("##ViewFind##"); } }
            public static string ViewRefresh { get { return ThreadCultureString("##ViewRefresh##"); } }
            public static string ViewSample { get { return ThreadCultureString("##ViewSample##"); } }
            public static string ViewSampleDefault { get { return ThreadCultureString("##ViewSampleDefault##"); } }
            public static string ViewSampleDelete { get { return ThreadCultureString("##ViewSampleDelete##"); } }
            public static string ViewSampleSaveAs { get { return ThreadCultureString("##ViewSampleSaveAs##"); } }
            public static string ErrorInputStringFormat { get { return ThreadCultureString("##ErrorInputStringFormat##"); } }
            /// <summary>
            /// Here the property names and keys differ: RequestedUrl looks up "##RequestedURL##"
            /// and ServerErrorInApp looks up "##ServerError##".
            /// </summary>
            public static string RequestedUrl { get { return ThreadCultureString("##RequestedURL##"); } }
            public static string ServerErrorInApp { get { return ThreadCultureString("##ServerError##"); } }
        }

        /// <summary>
        /// Set by FillModelLanguages. It stays null until Init runs, and also if MetaModel has no
        /// DefaultLanguage row.
        /// </summary>
        static string _defaultLanguage;

        /// <summary>
        /// Two-letter ISO code of the thread culture, e.g. "en" for en-US; it is the first key
        /// tried in Translations.
        /// </summary>
        public static string CurrentLanguage { get { return Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName; } }

        /// <summary>
        /// Throws when Init has not set the value, including when MetaModel lacks the
        /// DefaultLanguage row, rather than returning null.
        /// </summary>
        public static string DefaultLanguage { get { if (_defaultLanguage == null) throw new Exception("_defaultLanguage not inited. Possible access to const before Init call"); return _defaultLanguage; } }

        static string _systemLanguages;
        /// <summary>
        /// Same guard as DefaultLanguage; the value is the raw MetaModel string and is not parsed
        /// here.
        /// </summary>
        public static string SystemLanguages { get { if (_systemLanguages == null) throw new Exception("_systemLanguages not inited. Possible access to const before Init call"); return _systemLanguages; } }

        /// <summary>
        /// Serialises the one-time build of Translations in FillTranslations.
        /// </summary>
        static readonly object lockObject = new object();

        /// <summary>
        /// The outer key is the lower-cased language prefix of a MetaTranslation column; the inner
        /// dictionary maps the Name column to that language's text. Because FillTranslations
        /// assigns it only while it is null, it is built once for the life of the static field and
        /// never reloaded.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> Translations;

        /// <summary>
        /// The model languages are read first because DefineLanguageFromContext may fall back to
        /// DefaultLanguage. The culture is set on the current thread only, so Init has to run on
        /// the thread that later does the lookups. A null context skips the culture and cookie
        /// steps but still loads the settings and translations.
        /// </summary>
        public static void Init(HttpContext context, DbSession session)
        {
            FillModelLanguages(session);
            if (context != null)
            {
                Thread.CurrentThread.CurrentCulture = DefineLanguageFromContext(context);

                // MAPLang holds the full culture name, such as "de-DE". DefineLanguageFromContext
                // reads it on later requests only when neither request header gives a language.
                context.Response.Cookies["MAPLang"].Value = Thread.CurrentThread.CurrentCulture.Name;
                context.Response.Cookies["MAPDefLang"].Value = DefaultLanguage;

                // dirty fix. Checked only in .Resources namespace
                TelnoTia.Db.Properties.Resources.Culture = Thread.CurrentThread.CurrentCulture;
                // Aligns the UI culture with the chosen culture so both resource lookups and
                // formatting see the same language.
                Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
            }

            // Translations do not depend on the request's language, so they load after the culture
            // setup and only on the first call that finds them null.
            FillTranslations(session);
        }

        /// <summary>
        /// Double-checked locking: the outer check skips the lock once loading is done, and the
        /// inner check stops a thread that waited on the lock from rebuilding. The dictionary is
        /// built in a local and published in a single assignment, so readers never see a partly
        /// filled Translations.
        /// </summary>
        private static void FillTranslations(DbSession session)
        {
            if (Translations == null)
            {
                lock (lockObject)
                {
                    if (Translations == null)
                    {
                        Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>();
                        using (DataTable tbl = session.ExecuteDataTable("select * from MetaTranslation"))
                        {
                            List<string> langs = new List<string>();
                            foreach (DataColumn col in tbl.Columns)
                            {
                                // A column counts as a language column when "Name" occurs after
                                // position 0, e.g. "EnName" gives prefix "En", stored as "en". The
                                // plain "Name" column (position 0) and columns without "Name" (-1)
                                // are skipped; the Name column serves as the key.
                                int pos = col.ColumnName.IndexOf("Name");
                                if (pos > 0)
                                {
                                    // The original-case prefix is kept in langs because it
                                    // rebuilds the exact column name below; only the dictionary
                                    // key is lower-cased.
                                    string lang = col.ColumnName.Substring(0, pos);
                                    langs.Add(lang);
                                    translations[lang.ToLower()] = new Dictionary<string, string>();
                                }
                            }
                            foreach (DataRow row in tbl.Rows)
                            {
                                foreach (string lang in langs)
                                {
                                    // Every row is written into every language, so a language with
                                    // no text for a key still holds an entry, whose value is
                                    // whatever DbUtility.DbToString yields for that cell. Only a
                                    // null value falls back to the key in the lookup methods. Rows
                                    // with the same Name overwrite each other, so the later row
                                    // wins.
                                    translations[lang.ToLower()][DbUtility.DbToString(row["Name"])] = DbUtility.DbToString(row[lang + "Name"]);
                                }
                            }
                        }
                        Translations = translations;
                    }
                }
            }
        }

        /// <summary>
        /// Rows are matched by Name, so a setting that is absent from MetaModel leaves its field
        /// unchanged, and on the first run the getter will then throw. These settings are re-read
        /// on every Init call, unlike translations.
        /// </summary>
        private static void FillModelLanguages(DbSession session)
        {
            using (DataTable tbl = session.ExecuteDataTable("select * from MetaModel where Name in ('DefaultLanguage', 'SystemLanguages')"))
                foreach (DataRow row in tbl.Rows)
                {
                    if (DbUtility.DbToString(row["Name"]) == "DefaultLanguage")
                    {
                        _defaultLanguage = DbUtility.DbToString(row["Value"]);
                    }

                    if (DbUtility.DbToString(row["Name"]) == "SystemLanguages")
                    {
                        _systemLanguages = DbUtility.DbToString(row["Value"]);
                    }
                }
        }

        /// <summary>
        /// The language is chosen in this priority: the MAPLangOverride header, then the first
        /// Accept-Language entry cut at ';' ("de-DE;q=0.8" becomes "de-DE"), then the MAPLang
        /// cookie, then DefaultLanguage. Headers are read through HttpContext.Current, while the
        /// cookie comes from the passed context. CreateSpecificCulture throws
        /// CultureNotFoundException for an unknown name.
        /// </summary>
        private static System.Globalization.CultureInfo DefineLanguageFromContext(HttpContext context)
        {
            // try header from user
            string[] userLangs = HttpContext.Current.Request.UserLanguages;

            // try override header from client
            string mapLangHeader = HttpContext.Current.Request.Headers["MAPLangOverride"];
            // A non-empty override header wins over the browser languages and the cookie.
            if (!String.IsNullOrEmpty(mapLangHeader))
                return System.Globalization.CultureInfo.CreateSpecificCulture(mapLangHeader);

            // system try first header
            if (userLangs != null && userLangs.Length > 0 && !String.IsNullOrEmpty(userLangs[0]))
                return System.Globalization.CultureInfo.CreateSpecificCulture(userLangs[0].Split(';')[0]);

            // Reached only when neither header yields a language, so the cookie written by Init is
            // the last choice before DefaultLanguage.
            HttpCookie lang = context.Request.Cookies["MAPLang"];

            // cookie
            if (lang == null || string.IsNullOrEmpty(lang.Value))
                return System.Globalization.CultureInfo.CreateSpecificCulture(DefaultLanguage);

            // The cookie holds a full culture name written by Init, and CreateSpecificCulture
            // turns it back into a culture.
            return System.Globalization.CultureInfo.CreateSpecificCulture(lang.Value);
        }

        /// <summary>
        /// A lazy match finds each non-overlapping span from one "##" to the next and replaces it
        /// with its translation. A span with no translation keeps its markers. For example, "Click
        /// ##Add## now" becomes "Click " + the translation of "##Add##" + " now". "." does not
        /// match a newline, so a marker pair split across lines is left alone, and a lone "##" is
        /// untouched. A null input makes Regex.Replace throw ArgumentNullException.
        /// </summary>
        public static string ReplaceSubstring(string input)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(MagicString + "(.)*?" + MagicString);
            return regex.Replace(input, m => { return ThreadCultureString(m.Value); });
        }
    }
}
