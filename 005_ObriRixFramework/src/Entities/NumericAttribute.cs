/*
 * Repeatable numeric-parameter metadata for fields or properties, holding name, range, default,
 * ordering index and description. It enforces nothing itself.
 */
namespace ObriRix.Entities;

/// <summary>
/// 通用数值參數
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
public class NumericAttribute : Attribute
{
    public string Name { get; set; }

    public double Minimum { get; set; }

    public double Maximum { get; set; }

    public double Default { get; set; }

    public int Index { get; set; }

    public string Descr { get; set; }

}
