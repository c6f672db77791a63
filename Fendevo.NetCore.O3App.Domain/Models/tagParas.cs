/*
 * Describes one named parameter with a type, a default value and a current value. It is built
 * either empty or from a comma-separated spec of the form name,type,default. The spec constructor
 * maps a case-insensitive type letter (C, N or L) to String, Number or Logic, seeds both values
 * with that type's empty value, and then overwrites both from the third field. ToUpperEx provides
 * the null-tolerant upper-casing used in those comparisons.
 */
using Fendevo.Data;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Domain.Models
{
    using Fendevo.NetCore.O3App.Domain.Enums.CommonEnum;
    using System;

    public class tagParas
    {
        private object _ParDefaultValue;
        private string _ParName;
        /// <summary>
        /// With no spec, or with a name only, the type stays String and both values stay null.
        /// </summary>
        private tagParType _ParType = tagParType.String;
        private object _ParValue;

        public object ParValue
        {
            get { return _ParValue; }
            set { _ParValue = value; }
        }

        public object DefaultValue
        {
            get { return _ParDefaultValue; }
            set { _ParDefaultValue = value; }
        }

        public string Name
        {
            get { return _ParName; }
            set { _ParName = value; }
        }

        public tagParType pType
        {
            get { return _ParType; }
            set { _ParType = value; }
        }

        public tagParas()
        {
        }

        public string ToUpperEx(string pf)
        {
            // Null and empty input both give "", so callers can compare the result without null
            // checks.
            if (Convert.IsDBNull(pf) || pf == null)
                return "";
            else if (string.IsNullOrEmpty(pf))
                return "";
            else
                try
                {
                    return pf.ToUpper();
                }
                catch
                {
                    return "";
                }
        }

        /// <summary>
        /// A null KeyList throws on Split. An empty one yields a single empty field, so the name
        /// becomes "" and nothing else is set.
        /// </summary>
        public tagParas(string KeyList)
        {
            _ParDefaultValue = null;

            // The loop index selects the field being read, so the type is always known before the
            // default is parsed; any fields after the third are ignored.
            for (var i = 0; i <= KeyList.Split(',').GetLength(0) - 1; i++)
            {
                string[] s = KeyList.Split(',');
                switch (i)
                {
                    case 0: // Name
                        _ParName = s[i].ToString();
                        break;
                    case 1: // Type
                        // Unknown or empty letters fall back to String; for example, "Qty,X,5"
                        // gives String with both values "5".
                        switch (ToUpperEx(s[i]))
                        {
                            case "C":
                                _ParType = tagParType.String;
                                break;
                            case "N":
                                _ParType = tagParType.Number;
                                break;
                            case "L":
                                _ParType = tagParType.Logic;
                                break;
                            default:
                                _ParType = tagParType.String;
                                break;
                        }

                        // Seeds typed empty values so a spec without a default still has false, ""
                        // or 0; the Number seed is a boxed int, whereas a parsed default comes
                        // from ToDecimal.
                        switch (_ParType)
                        {
                            case tagParType.Logic:
                                _ParDefaultValue = false;
                                _ParValue = false;
                                break;
                            case tagParType.String:
                                _ParDefaultValue = "";
                                _ParValue = "";
                                break;
                            case tagParType.Number:
                                _ParDefaultValue = 0;
                                _ParValue = 0;
                                break;
                        }

                        break;
                    case 2: // 默认值
                        switch (_ParType)
                        {
                            case tagParType.Logic:
                                // Any other text leaves the seeded false in place; for example,
                                // "Flag,L,yes" gives false.
                                if (ToUpperEx(s[i]) == "Y" || ToUpperEx(s[i]) == "TRUE")
                                {
                                    _ParDefaultValue = true;
                                    _ParValue = true;
                                }
                                else if (ToUpperEx(s[i]) == "N" || ToUpperEx(s[i]) == "FALSE")
                                {
                                    _ParDefaultValue = false;
                                    _ParValue = false;
                                }

                                break;
                            case tagParType.String:
                                _ParDefaultValue = s[i];
                                _ParValue = s[i];
                                break;
                            case tagParType.Number:
                                _ParDefaultValue = s[i].ToDecimal();
                                _ParValue = s[i].ToDecimal();
                                break;
                        }

                        break;
                }
            }
        }
    }
}
