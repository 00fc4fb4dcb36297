/*
 * Wraps a named tag from the EA model as plain text, as memo text, or as a list of element
 * references resolved from comma-separated GUIDs. The tag-specific factories and FindProperty all
 * pass name, value and notes to the constructor, which decides between those three forms. Set
 * finds a tag by case-insensitive name, or adds one, and stores multi-line or "memo::"-prefixed
 * text in Notes with Value set to "<memo>". If the stored data already matches, it returns without
 * writing. SetCustomProperty tries the element's custom properties first and falls back to Set on
 * tagged values. Write failures are logged and recorded through ErrorMessages, and the method
 * returns false.
 */
#region NameSpaces

using System;
using System.Text.Json.Serialization;

#endregion

namespace ModelQueries
{
#pragma warning disable CS8669
    internal class Property
    {
        #region Properties

        /// <summary>
        /// Only the value and values members are serialized; the name is kept out of the JSON.
        /// </summary>
        [JsonIgnore]
        public string Name { get; set; } = "";

        [JsonPropertyName("value")]
        public string? Value { get; set; }

        /// <summary>
        /// Set only when at least one comma-separated part of the raw value resolves to an element
        /// reference; Value then stays null.
        /// </summary>
        [JsonPropertyName("values")]
        public EntryList? Values { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Every overload forwards name, value and notes, so all tag kinds share the constructor's
        /// parsing.
        /// </summary>
        public static Property GetPropertyFromTag(EA.TaggedValue tag)
        {
            return new Property(tag.Name, tag.Value, tag.Notes);
        }

        public static Property GetPropertyFromTag(EA.ConnectorTag tag)
        {
            return new Property(tag.Name, tag.Value, tag.Notes);
        }

        public static Property GetPropertyFromTag(EA.MethodTag tag)
        {
            return new Property(tag.Name, tag.Value, tag.Notes);
        }

        public static Property GetPropertyFromTag(EA.AttributeTag tag)
        {
            return new Property(tag.Name, tag.Value, tag.Notes);
        }

        public Property(string name, string value, string notes)
        {
            this.Name = name;

            // "<memo>" marks that the real text lives in Notes, so the notes become the value and
            // no GUID lookup happens.
            if (value == "<memo>")
            {
                this.Value = notes;
                return;
            }

            // Example: "g1,x" where only g1 resolves gives Values with one entry and a null Value;
            // the unresolved part is dropped.
            foreach (var val in value.Split(','))
            {
                var p = ElementReference.FindByGuid(val);
                if (p != null)
                {
                    if (Values == null) Values = new EntryList();
                    Values.Add(p);
                }
            }

            // Any resolved reference wins; the raw string is kept only when no part matched.
            if (Values != null) return;

            this.Value = value;
        }

        public bool IsEmpty()
        {
            // An allocated but empty Values list still counts as empty.
            return Value == null && (Values == null || Values.Count == 0);
        }

        #endregion Methods

        //- Static Methods ---------------------------------------------------------------------------------

        #region Static Methods

        public static Property? FindProperty(EA.Collection? collection, string? name)
        {
            // An empty name returns null without scanning the collection.
            if ((collection == null) || (name == null) || (name == ""))
            {
                return null;
            }

            try
            {
                // The tags are read dynamically; the first case-insensitive name match wins, and
                // later duplicates are ignored.
                foreach (dynamic tag in collection)
                {
                    if (((tag.Name.ToLower()) == (name.ToLower())) == true)
                    {
                        return new Property(tag.Name, tag.Value, tag.Notes);
                    }
                }

                return null;
            }
            catch (Exception e)
            {
                // Both "not found" and a caught exception yield null, so callers cannot tell them
                // apart.
                Logger.WriteLog("Property.Get", e);
                return null;
            }
        }

        public static bool Set(EA.Collection? collection, TaggedValue prop)
        {
            if (collection == null)
            {
                ErrorMessages.SetError(ErrorMessages.ErrorCode.ParameterInvalid);
                return false;
            }

            // Writes IdsOrValue, not Value.
            return Set(collection, prop.Name, prop.IdsOrValue);
        }

        public static bool Set(EA.Collection? collection, string? name, string? value)
        {
            if (collection == null)
            {
                ErrorMessages.SetError(ErrorMessages.ErrorCode.ParameterInvalid);
                return false;
            }

            // A missing name or value counts as success and changes nothing.
            if ((name == null) || (value == null) || (name == ""))
            {
                return true;
            }

            try
            {
                bool isMemo = false;
                
                // Newlines are normalized before the memo check, and that same string is then
                // compared with the stored value or notes.
                value = TextNormalizer.NormalizeNewLines(value) ?? "";

                // Case-insensitive prefix; 6 is the length of "memo::", so "memo::abc" stores
                // "abc" as memo text.
                if (value.ToLower().StartsWith("memo::"))
                {
                    isMemo = true;
                    value = value.Substring(6);
                } else
                {
                    isMemo = TextNormalizer.ContainsNewLine(value);
                }

                dynamic tag = null;
                foreach (dynamic t in collection)
                {
                    if (t.Name.ToLower() == name.ToLower())
                    {
                        tag = t;
                        break;
                    }
                }
                if (tag == null)
                {
                    // The new tag gets an empty value here and is persisted only by the Update
                    // call below.
                    tag = collection.AddNew(name, "");
                }

                // A tag already holding "<memo>" stays a memo, even for a short single-line value.
                if (isMemo != true && tag.Value != "<memo>")
                {
                    // An unchanged value returns true without calling Update.
                    if (tag.Value == value)
                    {
                        return true;
                    }
                    tag.Value = value;
                }
                else
                {
                    if (tag.Value == "<memo>" && tag.Notes == value)
                    {
                        return true;
                    }
                    // A memo write replaces both fields, so a plain value previously in Value is
                    // lost.
                    tag.Value = "<memo>";
                    tag.Notes = value;
                }

                // Update persists the change; on failure the model's own error text is reported,
                // with UpdateFailed as fallback.
                if (tag.Update())
                {
                    return true;
                }
                else
                {
                    string msg = tag.GetLastError();
                    Logger.WriteError("Property.Set", msg);
                    ErrorMessages.SetErrorOrDefault(msg, ErrorMessages.ErrorCode.UpdateFailed);
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.WriteError("Property.Set", e);
                ErrorMessages.SetError(ErrorMessages.ErrorCode.ParameterInvalid);
                return false;
            }
        }

        public static bool SetCustomProperty(EA.Element? element, TaggedValue prop)
        {
            if (element == null)
            {
                ErrorMessages.SetError(ErrorMessages.ErrorCode.UpdateFailed);
                return false;
            }

            string name1 = prop.Name ?? "";
            string value1 = prop.Value ?? "";

            if (name1 == "")
            {
                return true;
            }

            try
            {
                // Names are matched case-sensitively here, unlike in Set and FindProperty.
                foreach (EA.CustomProperty o in element.CustomProperties)
                {
                    if (o.Name == name1)
                    {
                        // "true" (any case) becomes "-1" for isConjugated and isReference and "1"
                        // for other names; "false" becomes "0"; other text passes through
                        // unchanged.
                        if (value1.ToLower() == "true")
                        {
                            if ((name1 == "isConjugated") || (name1 == "isReference"))
                            {
                                value1 = "-1";
                            }
                            else
                            {
                                value1 = "1";
                            }
                        }
                        else if (value1.ToLower() == "false")
                        {
                            value1 = "0";
                        }

                        // The converted value is compared, so a stored "1" and an incoming "True"
                        // count as equal.
                        if (o.Value == value1)
                        {
                            return true;
                        }

                        o.Value = value1;
                        // The custom property change is persisted through the element's Update,
                        // not through the property itself.
                        if (element.Update())
                        {
                            return true;
                        }
                        else
                        {
                            string msg = element.GetLastError();
                            Logger.WriteError("Property.Set(CustomProperty)", msg);
                            ErrorMessages.SetErrorOrDefault(msg, ErrorMessages.ErrorCode.UpdateFailed);
                            return false;
                        }
                    }
                }
            } catch (Exception e)
            {
                Logger.WriteError("Property.Set(CustomProperty)", e);
                ErrorMessages.SetError(ErrorMessages.ErrorCode.ParameterInvalid);
                return false;
            }

            // Reached only when no custom property has this name; the same property is then
            // written as a tagged value.
            return Set(element.TaggedValues, prop);
        }

#endregion Static Methods
    }
#pragma warning restore CS8669
}
