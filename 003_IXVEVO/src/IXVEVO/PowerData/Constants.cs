/*
 * Holds the product's display name, two other fixed names, and a property that returns the "no
 * updated power data for this platform" message in the current UI language. A static constructor
 * fills a small table that maps Chinese culture aliases to the culture names the translations are
 * keyed on. The property runs the UI culture name through that table, normalizes it through
 * CultureInfo, then reduces it to a full code (Portuguese, Chinese) or a two-letter language code
 * and picks a translation. Every failure, and every language without a translation including
 * English, ends in one English sentence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace IXVEVO.PowerData
{
    public static class Constants
    {
        #region public variables
        //the brand name
        public const string HPPOWERDATA = "IXVEVO Power Data";
        #endregion public variables

        #region private variables

        /// <summary>
        /// Maps lowercase Chinese culture aliases to the names of the two Chinese translations; it
        /// is null only if the static constructor failed to create it.
        /// </summary>
        private static Dictionary<string, string> m_dicLangSubst = null;
        #endregion private variables

        /// <summary>
        /// Runs once, before the class is first used. The keys are lowercase so they match the
        /// lowercased culture name built in NOHPPOWERDATA. The mixed-case values are lowercased
        /// again before the switch.
        /// </summary>
        static Constants()
        {
            try
            {
                m_dicLangSubst = new Dictionary<string, string>();
            }
            catch (Exception)
            {
                m_dicLangSubst = null;
            }

            if (m_dicLangSubst != null)
            {
                m_dicLangSubst.Add("zh-hk", "zh-TW");
                m_dicLangSubst.Add("zh-cht", "zh-TW");
                m_dicLangSubst.Add("zh-hant", "zh-TW");
                m_dicLangSubst.Add("zh-hans", "zh-CHS");
                m_dicLangSubst.Add("zh-cn", "zh-CHS");
            }
        }

        #region public methods
        /// <summary>
        /// Resolves the message in three steps: substitute the UI culture name through the alias
        /// table, canonicalize it through CultureInfo and lowercase it, then cut it to the key the
        /// switch knows. For example, "de-AT" is not an alias and becomes "de-at". It is none of
        /// the Portuguese or Chinese special cases and is not in the table, so it is cut to "de"
        /// and the German sentence is returned.
        /// </summary>
        public static string NOHPPOWERDATA
        {
            get
            {
                string strText = string.Empty;
                string culture = string.Empty;

                if (!m_dicLangSubst.TryGetValue(System.Threading.Thread.CurrentThread.CurrentUICulture.ToString(), out culture))
                {
                    culture = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
                }
                
                // Any exception in this block ends in the English sentence of the catch block.
                // That includes a culture name the CultureInfo constructor rejects and the
                // deliberate throws below.
                try
                {
                    if(!string.IsNullOrEmpty(culture))
                    {
                        // Going through CultureInfo gives the canonical Name, so the string
                        // comparisons below see one spelling per culture.
                        CultureInfo info = new CultureInfo(culture);
                        string temp = info.Name.ToLower();
                        string sLang = string.Empty;

                        // Portuguese and the two Chinese targets keep their full names because
                        // each has its own translation; plain "pt" is treated as "pt-pt".
                        if ("pt-pt" == temp)
                        {
                            sLang = temp;
                        }
                        else if ("pt" == temp)
                        {
                            sLang = "pt-pt";
                        }
                        else if ("pt-br" == temp)
                        {
                            sLang = temp;
                        }
                        else if ("zh-chs" == temp)
                        {
                            sLang = temp;
                        }
                        else if ("zh-tw" == temp)
                        {
                            sLang = temp;
                        }
                        else if (!m_dicLangSubst.TryGetValue(temp, out sLang))
                        {
                            // Reached only when the lowercased name is not an alias. An alias such
                            // as "zh-hant" instead takes its mapped value "zh-TW". Other names
                            // keep only the language part, so "fr-CA" gives "fr".
                            sLang = temp.Substring(0, 2);
                        }

                        // Table values such as "zh-TW" become "zh-tw" here so they hit the
                        // lowercase cases.
                        sLang = sLang.ToLower();

                        switch (sLang)
                        {
                            case "ar":
                                strText = @"لا توجد تحديثات IXVEVO Power Data متاحة في هذا النظام الأساسي.";
                                break;
                            case "da":
                                strText = "Der er ingen opdaterede IXVEVO Power Data til denne platform.";
                                break;
                            case "de":
                                strText = @"Für diese Plattform ist keine aktualisierte Version von IXVEVO Power Data verfügbar.";
                                break;
                            case "el":
                                strText = @"Δεν υπάρχει ενημερωμένη έκδοση του IXVEVO Power Data για αυτή την πλατφόρμα.";
                                break;
                            case "es":
                                strText = @"No existe una versión actualizada de IXVEVO Power Data disponible para esta plataforma.";
                                break;
                            case "fi":
                                strText = "Tähän käyttöympäristöön ei ole saatavilla ajantasaista IXVEVO Power Data -ohjelmaa.";
                                break;
                            case "fr":
                                strText = "Aucune mise à jour de IXVEVO Power Data n'est disponible pour cette plate-forme.";
                                break;
                            case "he":
                            case "il":
                                strText = @"אין נתוני צריכת חשמל מעודכנים של IXVEVO עבור פלטפורמה זו.";
                                break;
                            case "it":
                                strText = "Nessuna versione aggiornata di IXVEVO Power Data disponibile per questa piattaforma.";
                                break;
                            case "ja":
                                strText = "このプラットフォームで利用可能な、更新された[IXVEVO Power Data]はありません。";
                                break;
                            case "ko":
                                strText = @"이 플랫폼에 사용할 수 있는 업데이트된 IXVEVO 전원 데이터는 없습니다.";
                                break;
                            case "nl":
                                strText = "Er is geen bijgewerkte versie van IXVEVO Power Data beschikbaar voor dit platform.";
                                break;
                            case "no":
                                strText = "Det er ingen tilgjengelige IXVEVO Power Data-oppdateringer for denne plattformen.";
                                break;
                            case "pt-br":
                                strText = "Não há versão atualizada do IXVEVO Power Data disponível para esta plataforma.";
                                break;
                            case "pt-pt":
                                strText = "Não existe uma versão do IXVEVO Power Data actualizada disponível para esta plataforma.";
                                break;
                            case "sv":
                                strText = "Det finns ingen uppdaterad version av IXVEVO Power Data för den här plattformen.";
                                break;
                            case "tr":
                                strText = "Bu platform için kullanılabilir güncel IXVEVO Power Data yok.";
                                break;
                            case "zh-chs":
                                strText = "目前没有针对此平台的 IXVEVO Power Data 更新版本。";
                                break;
                            case "zh-tw":
                                strText = "此平台未提供更新的 IXVEVO Power Data。";
                                break;
                            // English and every language without a case land here. For example,
                            // "en-US" reduces to "en" and throws, and the catch below returns the
                            // English sentence.
                            default:
                                {
                                    throw new CynotroException("No culture information available, or it's English.");
                                }
                        }
                    }
                    else
                    {
                        // An empty name, as for the invariant culture, also takes the English
                        // route.
                        throw new CynotroException("No culture information available, or it's English.");
                    }
                }
                catch (Exception)
                {
                    strText = "There is no updated IXVEVO Power Data available for this platform.";
                }
                

                return strText;
            }
        }

        #endregion public methods

        public static string LogFile = "HPPowerData.xml";

        public static string HPPASERVICE = "IXVEVO Power Assistant Service";
    }
}
