/*
 * Fills {name} placeholders in text templates, cuts marked comment sections out of generated
 * output, and hands out numeric instance ids. Format and RemoveSection are independent string
 * transforms. CreateInstanceId keeps its counter in the context's Items bag, so ids only rise
 * across calls on the same context.
 */
namespace ZaltaVex.Licensing.v3 {
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System;
    using System.Text;

    internal sealed class TemplateFormatter {
        // Methods
        private TemplateFormatter() {

        }

        public static string Format(string template, string[] variableNames, string[] values) {
            if (template == null)
                return null;

            // A template containing an underscore is treated as a resource key and replaced by the
            // string SR.GetString returns for it.
            if (template.IndexOf('_') > -1)
                template = SR.GetString(template);

            StringBuilder builder1 = new StringBuilder(template);
            string text1 = builder1.ToString();
            int num1 = text1.IndexOf('{');

            while (num1 > -1) {
                // A doubled '{' is an escape: one brace is removed and the scan resumes past the
                // survivor, so "{{x}" yields a literal "{x}".
                if ((num1 < (text1.Length - 1)) && (text1[num1 + 1] == '{')) {
                    builder1.Remove(num1, 1);
                    text1 = builder1.ToString();
                    num1 = text1.IndexOf('{', num1 + 1);
                    continue;
                }

                int num2 = text1.IndexOf('}', num1);

                if (num2 == -1)
                    break;

                // Extra '}' characters after the closing brace are removed one at a time, so "}}}"
                // shrinks to a single '}' that closes the placeholder.
                while (((num2 < (text1.Length - 1)) && (text1[num2 + 1] == '}'))) {
                    builder1.Remove(num2, 1);
                    text1 = builder1.ToString();
                    num2 = text1.IndexOf('}', num2);
                    continue;
                }

                if (num2 == -1)
                    break;

                // An empty "{}" skips replacement, and num2 is already just past the '{', so the
                // scan resumes there.
                if (num2 > (num1 + 1)) {
                    string text2 = "";
                    bool flag1 = false;

                    if (variableNames != null && (variableNames.Length > 0)) {
                        for (int num3 = 0; num3 < variableNames.Length; num3++) {
                            // Names match by exact length, ignoring case, and the first match
                            // wins. values is indexed in parallel with variableNames.
                            if ((variableNames[num3] != null) && (variableNames[num3].Length == ((num2 - num1) - 1)) && (string.Compare(text1, num1 + 1, variableNames[num3], 0, (num2 - num1) - 1, true) == 0)) {
                                flag1 = true;
                                text2 = values[num3];

                                // For names starting with "UI_", a missing value or one that just
                                // repeats its name falls back to the resource string.
                                if (((text2 == null) || (text2 == variableNames[num3])) && variableNames[num3].StartsWith("UI_"))
                                    text2 = SR.GetString(variableNames[num3]);

                                if (text2 == null)
                                    text2 = "";

                                break;
                            }
                        }
                    }

                    if (flag1) {
                        builder1.Remove(num1, (num2 - num1) + 1);
                        builder1.Insert(num1, text2);
                        // Example: "Count {n}" with names ["N"] and values ["42"] gives num1 6 and
                        // num2 8, becomes "Count 42", and resumes at 8, which ends the loop.
                        num2 = num1 + text2.Length;
                        text1 = builder1.ToString();
                    }
                    else
                        num2 = num1 + 1;
                }

                if (num2 >= text1.Length)
                    break;

                num1 = text1.IndexOf('{', num2);
            }

            return text1;
        }

        public static string RemoveSection(string output, string section) {
            if ((output == null) || (section == null))
                return output;

            int num1 = output.IndexOf(string.Format("<!-- {0} START -->", section));

            if (num1 == -1)
                return output;

            string text1 = string.Format("<!-- {0} END -->", section);
            int num2 = output.IndexOf(text1, num1);

            // Without an END marker, everything from START onward is dropped.
            if (num2 == -1)
                return output.Substring(0, num1);

            // One character after the END marker is removed as well. Math.Min keeps the index in
            // range when the marker ends the string.
            return output.Substring(0, num1) + output.Substring(Math.Min(output.Length, num2 + (text1.Length + 1)));
        }

        public static string CreateInstanceId(SecureLicenseContext context) {
            if (context == null)
                throw new ArgumentNullException("context");

            object obj1 = context.Items["__TemplateInstanceId"];
            int num;

            // The first call on a context returns "1" and stores 2. Each later call returns the
            // stored number and stores the next one.
            if (obj1 == null) {
                obj1 = 2;
                num = 1;
            }
            else {
                num = (int)obj1;
                obj1 = num + 1;
            }

            context.Items["__TemplateInstanceId"] = obj1;

            return num.ToString();
        }


    }
}
