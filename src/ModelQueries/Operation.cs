using EA;
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace ModelQueries;

/// <summary>
/// Represents an operation (method) in Enterprise Architect
/// </summary>
internal class Operation
{
	// All public fields that should be output
	// are defined as propertys and are marked by
	// the System.Text.Json.Serilaization attribute,
	// which determines how the value is
	// mapped to the Json format when output

	private EA.Method method;

	private bool isNew;

	private int operationId;

	[JsonPropertyName("operationID")]
    public int OperationId
    {
        get => operationId;
		set => operationId = value;
	}

	private string guid = "";
	
	private string name;

	[JsonPropertyName("name")]
    public string Name
    {
        get => name;
        set => name = value;
    }

	private string alias;

	[JsonPropertyName("alias")]
    public string Alias
    {
        get => alias;
        set => alias = value;
    }

	private string returnType;

	[JsonPropertyName("return value type")]
    public string ReturnType
    {
        get => returnType;
        set => returnType = value;
    }

	private int? classifierId;

	[JsonPropertyName("elementID of return value type")]
    public int? ClassifierId
    {
        get => classifierId;
        set => classifierId = value;
    }

	private string visibility;

	[JsonPropertyName("scope")]
    public string Visibility
    {
        get => visibility;
        set => visibility = value;
    }

	private int? position;

	[JsonPropertyName("order")]
    public int? Position
    {
        get => position;
        set => position = value;
    }

	private string stereotype;

	[JsonPropertyName("stereotype")]
    public string Stereotype
    {
        get => stereotype;
        set => stereotype = value;
    }

	private string notes;

	[JsonPropertyName("description")]
    public string Notes
    {
        get => notes;
        set => notes = value;
    }

	private ParameterList parameters = null!;

	[JsonPropertyName("parameters")]
    public ParameterList? Parameters
    {
        get => parameters;
        private set => parameters = value;
    }

	private Properties taggedValues = null!;

	[JsonPropertyName("taggedValues")]
    public Properties TaggedValues
    {
        get => taggedValues;
        set => taggedValues = value;
    }

    /// <summary>
    /// Custructor (from stored DB row)
    /// </summary>
    /// <param name="row">A list containing stored values</param>
    public Operation(StringPairList row)
	{
		// A null row leaves every field at its default. This constructor never sets a method, so
		// HasMethod is false and Update and AddOrUpdateParameter return false for row-built
		// instances.
		if (row == null)
			return;

		// OperationID
		
		OperationId = row.GetInt("OID", 0);

		// OperationGUID

		guid = row.GetText("GID", "");

		// Name

		Name = row.GetText("NM", "");

		// Alias

		Alias = NullableConverter.EmptyToNull(row.GetText("ALI", ""));

		// ReturnValueType

		ReturnType = row.GetText("TP", "");

		// Scope

		Visibility = row.GetText("SC", "");

		// Stereotype

		Stereotype = NullableConverter.EmptyToNull(row.GetText("ST", ""));

		// Notes

		Notes = NullableConverter.EmptyToNull(row.GetValue("NT", ""));

		// Order

		Position = row.GetInt("PO", 0);

		// ClassifierID

		ClassifierId = NullableConverter.ParseNullableInt(row.GetText("CID", ""));

		// Parameters

		Parameters = new ParameterList($"WHERE OperationID = {OperationId} ORDER BY Pos");

		// TaggedValues

		TaggedValues = new Properties("t_operationtag", OperationId);
	}

	/// <summary>
	/// Constructor from Operation object
	/// </summary>
	/// <param name="operation">The Operation object from which the properties are copied</param>
	/// <param name="isNew">Indicates that a new Operation object is to be created (table key is set to 0)</param>
	public Operation(Method operation, bool isNew = false)
	{
		this.method = operation;
		this.isNew = isNew;
		Initialize();
	}

	/// <summary>
	/// Constructor from EA operation ID
	/// </summary>
	/// <param name="id">The EA operation ID</param>
	public Operation(int id)
	{
		// Id 0 skips the lookup, so the instance holds no method.
		if (id == 0)
			return;

		// Exceptions are logged and not rethrown, so construction always completes, possibly with
		// no method held.
		try
		{
			this.method = RepositoryLookup.FindMethod(id);

			Initialize();
		}
		catch (Exception ex)
		{
			Logger.WriteError("Operation.OperationID", ex);
		}
	}

	/// <summary>
	/// Constructor from EA operation GUID
	/// </summary>
	/// <param name="guid">The EA operation GUID</param>
	public Operation(string guid)
	{
		try
		{
			this.method = RepositoryLookup.FindMethodByGuid(guid);

			Initialize();
		}
		catch (Exception ex)
		{
            Logger.WriteError("Operation.OperationGUID", ex);
        }
	}

	/// <summary>
	/// Common initialization
	/// </summary>
	private void Initialize()
	{
		// With no method, every field keeps its default.
		if (this.method == null)
			return;

		// A new operation reports id 0 until Update stores it. Update then copies the repository
		// id back.
		OperationId = isNew ? 0 : method.MethodID;
		guid = method.MethodGUID;
		Name = method.Name;
		Alias = NullableConverter.EmptyToNull(method.Alias);
		ReturnType = method.ReturnType;
		Visibility = method.Visibility;
		Stereotype = NullableConverter.EmptyToNull(method.Stereotype);
		Notes = NullableConverter.EmptyToNull(method.Notes);
		Position = method.Pos;
		// The repository keeps the classifier id as text, so it is parsed here and turned back
		// into text in Update.
		ClassifierId = NullableConverter.ParseNullableInt(method.ClassifierID);
		Parameters = new ParameterList(method.Parameters);
	}

	/// <summary>
	/// Add a new param or update an existing one
	/// </summary>
	/// <param name="operationIndex">Index in the operation's parameters collection</param>
	/// <param name="paramName">Param name</param>
	/// <param name="returnValueType">Param type</param>
	/// <param name="returnValueTypeID">Param element ID</param>
	/// <param name="description">Param description</param>
	/// <returns>True if successful</returns>
	public bool AddOrUpdateParameter(int operationIndex, string? paramName, string? returnValueType, int? returnValueTypeID, string? description)
	{
		if (!this.HasMethod())
			return false;

		try
		{
			// A null Parameters list counts as not found.
			var param = this.Parameters?.FindParameter(operationIndex);

			// Param found, update it

			if (param != null)
			{
				// Param element ID specified and changed

				if (returnValueTypeID != null && returnValueTypeID != 0 && returnValueTypeID != param.ClassifierId)
				{
					// Only a nonzero id that differs from the current one is resolved here. An
					// unknown id fails before the parameter is changed.
					if (!NameCache.TryGetName((int)returnValueTypeID, out string elementType))
					{
						ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidElementId);
						return false;
					}

					// Param element found, update ID and type
					
					param.ClassifierId = (int)returnValueTypeID;
					param.Type = elementType;
				}
				else
				{
					// No param element ID, reset existing one if specified

					if (returnValueTypeID == 0)
						param.ClassifierId = null;

					// Update param return value type

					param.Type = returnValueType ?? param.Type;
				}

				// Update param name

				param.Name = paramName ?? param.Name;

				// Update param notes if specified

				param.Description = TextNormalizer.NormalizeNewLines(description) ?? param.Description;

				// Update and exit

				return param.Save();
			}

			// Param not found and no name specified, exit

			else if (paramName == null || operationIndex != -1)
			{
				// No parameter sits at operationIndex, and either no name was given or the index
				// is not -1. A new parameter is appended only for index -1 with a name.
				ErrorMessages.SetError(ErrorMessages.ErrorCode.ParameterInvalid);
				return false;
			}

			// No param found and a new one specified

			else
			{
				// Recreate local list of params

				Parameters = new ParameterList(method.Parameters);

				// Add new param

				if (!Parameters.AddParameter(paramName, returnValueType, returnValueTypeID, description))
					return false;
			}
		}
		catch (Exception ex)
		{
			// Failures are logged, recorded in ErrorMessages and reported as false.
			Logger.WriteError("Operation.AddOrUpdateParameter", ex);
			ErrorMessages.SetError(ex);
			return false;
		}

		// Reached only after a new parameter was appended, because updates return the result of
		// param.Save.
		return true;
	}

	/// <summary>
	/// Indicates that instance contains an Operation object
	/// </summary>
	/// <returns>True if instance contains an Operation object</returns>
	public bool HasMethod()
	{
		return this.method != null;
	}

	/// <summary>
	/// Returns the Operation GUID
	/// </summary>
	public string GetGuid()
	{
		return guid;
	}

	/// <summary>
	/// Update the Operation object in the repository
	/// </summary>
	/// <returns>True if operation successful</returns>
	public bool Update()
	{
		if (!this.HasMethod())
			return false;

		try
		{
			var isNew = !this.isNew;

			this.method.Name = Name;
			// Nulls go back to the repository as empty strings, mirroring EmptyToNull on load.
			this.method.Alias = Alias ?? "";
			this.method.ReturnType = ReturnType;
			// A null classifier is stored as "0", while 42 is stored as "42".
			this.method.ClassifierID = $"{ClassifierId ?? 0}";
			this.method.Visibility = Visibility;
			this.method.Stereotype = Stereotype ?? "";
			this.method.Notes = Notes ?? "";
			this.method.Pos = Position ?? 0;

			if (!this.method.Update())
			{
				// The repository's last error text is logged and passed to ErrorMessages, with
				// UpdateFailed as the other code.
				Logger.WriteError("Operation.Update", this.method.GetLastError());
				ErrorMessages.SetErrorOrDefault(this.method.GetLastError(), ErrorMessages.ErrorCode.UpdateFailed);
				return false;
			}

			// The change is logged only after a successful Update, so MethodID is set by then.
			ModifyLog.LogChange("Operation", this.method.MethodID, isNew);

			this.isNew = false;
			// The id and GUID are read back after saving so that a new operation picks up its
			// assigned key. The method is then fetched again by GUID, and the current object is
			// kept if that lookup returns null.
			this.OperationId = this.method.MethodID;
			this.guid = this.method.MethodGUID;
			this.method = RepositoryLookup.FindMethodByGuid(this.guid) ?? this.method;

			return true;
		}
		catch (Exception ex)
		{
            Logger.WriteError("Operation.Update", ex);
            ErrorMessages.SetError(ex);
			return false;
		}
	}

    /// <summary>
    /// Applies a tagged value to the operation's tagged values
    /// </summary>
    /// <param name="taggedValue">The tagged value</param>
    /// <returns>True if successful</returns>
	public bool HasTaggedValue(TaggedValue taggedValue)
	{
        // Writes taggedValue into the method's tagged values through Property.Set and returns its
        // result. With no method, null is passed.
        return Property.Set(this.method?.TaggedValues, taggedValue);
    }

	/// <summary>
	/// Returns list of parameter names
	/// </summary>
	/// <returns>Comma-separated list of params</returns>
	public DelimitedSet GetParameterList()
	{
		// Without parameters, this returns an empty comma-delimited set.
		return this.Parameters?.GetParamNames() ?? new DelimitedSet("", ',');
	}
}
