using Sequencing;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ModelQueries
{
  /// <summary>
  /// Read-only view of what a sequence diagram holds, keyed for the JSON reply. The diagram's own
  /// fragment lists its top-level messages and combined fragments; a combined fragment adds its
  /// kind, name and element id and lists its operands, each of which lists what it holds.
  /// </summary>
  class Fragment : ModelBase
  {
    [JsonPropertyName("kind")]
    public string Kind { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; }
    [JsonPropertyName("elementID")]
    public int? ElementId { get; set; }
    [JsonPropertyName("operands")]
    public List<Fragment> Operands { get; set; }
    [JsonPropertyName("messages and fragments")]
    public List<ModelBase> Items { get; set; }

    public static Fragment ForDiagram(int diagramId)
    {
      // The set lists items bottom first; items that no operand claimed are the top level.
      return new Fragment { Items = ToModels(new DiagramItemSet(diagramId).Where(item => !item.IsPlaced).Reverse()) };
    }

    private static List<ModelBase> ToModels(IEnumerable<DiagramItem> items)
    {
      var models = new List<ModelBase>();
      foreach (DiagramItem item in items)
      {
        if (item is ConnectorSnapshot message)
          models.Add(Message.FromConnectorSnapshot(message));
        else if (item is CombinedFragment fragment)
          models.Add(new Fragment
          {
            Kind = fragment.KindLabel,
            Name = NullableConverter.EmptyToNull(fragment.ElementName),
            ElementId = fragment.ElementId,
            Operands = fragment.Select(operand => new Fragment { Name = NullableConverter.EmptyToNull(operand.Name), Items = ToModels(operand) }).ToList()
          });
      }
      return models;
    }
  }
}
