/*
 * Maps one EA attribute to a JSON-serializable model and back. The model can be filled from a
 * StringPairList row keyed by short codes, from an attribute looked up by ID, or from an attribute
 * object passed in. The last two paths go through CopyFieldsFromSourceData and keep the attribute,
 * so SaveChanges can later write the properties back to it. Optional text fields turn empty
 * strings into null on the way in, and null goes back to an empty string or zero on save.
 * Multiplicity is held as one string built from the lower and upper bounds and split again when
 * saving.
 */
using System;
using System.Text.Json.Serialization;

namespace ModelQueries;

class AttributeModel {
    /// <summary>
    /// The link to the repository object. Only the ID and attribute constructors set it, so a model
    /// built from a StringPairList stays unlinked and SaveChanges returns false.
    /// </summary>
    readonly EA.Attribute? _attribute;
    /// <summary>
    /// When true, AttributeId reads 0 until a successful SaveChanges clears the flag.
    /// </summary>
    bool _new;

    [JsonPropertyName("attributeID")]  public int    AttributeId    { get; set; }
    [JsonPropertyName("name")]         public string? Name           { get; set; }
    [JsonPropertyName("alias")]        public string? Alias          { get; set; }
    [JsonPropertyName("type")]         public string? Type           { get; set; }
    [JsonPropertyName("typeElementID")]public int?    TypeElementId  { get; set; }
    [JsonPropertyName("initialValue")] public string? InitialValue   { get; set; }
    [JsonPropertyName("stereotype")]   public string? Stereotype     { get; set; }
    [JsonPropertyName("description")]  public string? Description    { get; set; }
    [JsonPropertyName("scope")]        public string? Scope          { get; set; }
    [JsonPropertyName("order")]        public int?    Order          { get; set; }
    [JsonPropertyName("multiplicity")] public string? Multiplicity   { get; set; }
    [JsonPropertyName("taggedValues")] public Properties? TaggedValues { get; set; }

    /// <summary>
    /// A null row leaves every property at its default. TaggedValues is filled only here, from
    /// AttributeId, so it must be set after AttributeId has been read.
    /// </summary>
    public AttributeModel(StringPairList? d) {
        if (d == null) return;
        AttributeId    = d.GetInt("AID", 0);
        Name           = d.GetText("NM", "");
        Alias          = NullableConverter.EmptyToNull(d.GetText("ALI", ""));
        InitialValue   = NullableConverter.EmptyToNull(d.GetText("VA", ""));
        Description    = NullableConverter.EmptyToNull(d.GetValue("NT", ""));
        Type           = d.GetText("TP", "");
        Scope          = d.GetText("SC", "");
        Stereotype     = NullableConverter.EmptyToNull(d.GetText("ST", ""));
        Order          = d.GetInt("PO", 0);
        TypeElementId  = NullableConverter.ParseNullableInt(d.GetText("CID", ""));
        Multiplicity   = new MultiplicityRange(NullableConverter.EmptyToNull(d.GetText("LB", "")), NullableConverter.EmptyToNull(d.GetText("UB", ""))).ToString();
        TaggedValues   = new("t_attributetag", AttributeId);
    }

    /// <summary>
    /// An ID of 0 gives an unlinked model. Lookup or copy failures are logged rather than thrown,
    /// so callers should check IsLinked.
    /// </summary>
    public AttributeModel(int attributeId) {
        if (attributeId == 0) return;
        try {
            _attribute = RepositoryLookup.FindAttribute(attributeId);
            CopyFieldsFromSourceData();
        }
        catch (Exception ex) {
            Logger.WriteError("Attribute.AttributeID", ex);
        }
    }

    public AttributeModel(EA.Attribute? attribute, bool isNew = false) {
        _attribute = attribute;
        _new = isNew;
        CopyFieldsFromSourceData();
    }

    void CopyFieldsFromSourceData() {
        if (_attribute == null) return;
        // An attribute marked new reports ID 0 even though the object carries its own ID.
        AttributeId    = _new ? 0 : _attribute.AttributeID;
        Name           = _attribute.Name;
        Alias          = NullableConverter.EmptyToNull(_attribute.Alias);
        InitialValue   = NullableConverter.EmptyToNull(_attribute.Default);
        Description    = NullableConverter.EmptyToNull(_attribute.Notes);
        Type           = _attribute.Type;
        Scope          = _attribute.Visibility;
        Stereotype     = NullableConverter.EmptyToNull(_attribute.Stereotype);
        Order          = _attribute.Pos;
        Multiplicity   = new MultiplicityRange(_attribute.LowerBound, _attribute.UpperBound).ToString();
        // A ClassifierID of 0 becomes null here, and SaveChanges turns null back into 0.
        TypeElementId  = NullableConverter.ZeroToNull(_attribute.ClassifierID);
    }

    public bool IsLinked() => _attribute != null;

    /// <summary>
    /// Update attribute data got from client to the corresponding EA attribute
    /// </summary>
    public bool SaveChanges() {
        if (!IsLinked()) return false;
        try {
            // Read before _new is reset below, then passed on to ModifyLog.LogChange.
            bool wasNewAttribute = !_new;
            _attribute!.Name = Name;
            _attribute.Alias = Alias ?? "";
            _attribute.Default = InitialValue ?? "";
            _attribute.Notes = Description ?? "";
            _attribute.Type = Type;
            _attribute.ClassifierID = TypeElementId ?? 0;
            _attribute.Visibility = Scope;
            _attribute.Stereotype = Stereotype ?? "";
            _attribute.Pos = Order ?? 0;
            // Parses the combined Multiplicity string back into separate lower and upper bounds.
            var ml = new MultiplicityRange(Multiplicity);
            _attribute.LowerBound = ml.From;
            _attribute.UpperBound = ml.To;
            // On failure, _new and AttributeId are left unchanged, so a retry still treats the
            // attribute as new.
            if (!_attribute.Update()) {
                Logger.WriteError("Attribute.Update", _attribute.GetLastError());
                ErrorMessages.SetErrorOrDefault(_attribute.GetLastError(), ErrorMessages.ErrorCode.UpdateFailed);
                return false;
            }
            
            ModifyLog.LogChange("Attribute", _attribute.AttributeID, wasNewAttribute);
            _new = false;
            // Refreshed from the attribute after Update, so a newly saved attribute now reports
            // its real ID instead of 0.
            AttributeId  = _attribute.AttributeID;
            return true;
        }
        catch (Exception ex) {
            Logger.WriteError("Attribute.Update", ex);
            ErrorMessages.SetError(ex);
            return false;
        }
    }

    /// <summary>
    /// Add a tagged value to the attribute
    /// </summary>
    public bool ContainsTaggedValue(TaggedValue taggedValue) => Property.Set(_attribute?.TaggedValues, taggedValue);
}
