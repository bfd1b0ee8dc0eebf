using System.Collections.Generic;

namespace AlroDor.Core.Models;

/// <summary>
/// 흑백/컬러 카운터를 이루는 OID 기능 목록 (Items는 BlackItems의 옛 이름)
/// </summary>
public class CounterFormula
{
    public List<CounterFormulaItem> BlackItems { get; set; } = new();
    public List<CounterFormulaItem> ColorItems { get; set; } = new();
    public List<CounterFormulaItem> Items { get; set; } = new();
}

public class CounterFormulaItem
{
    public int OidFunctionId { get; set; }
    public string? FunctionName { get; set; }
}
