/*
 * Holds two bindable view-model types: ChoiceVM, a combo-box item whose Label is chosen from
 * Chinese, English and Japanese text through UiI18n, and PointRow, one X/Y/Z row of a polyline.
 * PointRow stores each coordinate as a double and also exposes it as editable text for grid cells.
 * Setting the text parses it and writes through the numeric property, which raises Changed before
 * its PropertyChanged notifications. Text that cannot be parsed leaves the value unchanged and
 * only re-notifies the text property, so the cell shows the old value again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SysIOComp = System.IO.Compression;
using System.Windows.Xps.Packaging;
using System.Xml.Linq;
using Microsoft.Win32;
using WpfApp = System.Windows.Application;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;

namespace HydroStudio;

#region 下拉项

/// <summary>ComboBox 项：内部 <see cref="Value"/> 及多语言文案（<see cref="Label"/> 随当前 <see cref="UiI18n"/> 取 <c>zh-CN</c> / <c>en</c> / <c>ja</c> 子字段）。</summary>
public sealed class ChoiceVM : INotifyPropertyChanged
{
    public string Value { get; init; } = "";

    private string _zh = "";
    private string? _en;
    private string? _ja;

    public string Label
    {
        get
        {
            if (!UiI18n.IsZh)
            {
                // Missing English or Japanese text falls back to the Chinese label, so a choice
                // given only Label passes Chinese text in those slots.
                return UiI18n.Pick(_zh, _en ?? _zh, _ja ?? _zh);
            }

            return _zh;
        }

        // Only the Chinese text is set here. If an initializer sets both Label and LabelTri,
        // whichever runs later decides _zh.
        init => _zh = value ?? "";
    }

    /// <summary>中文（<c>zh-CN</c>）说明，供界面与 <see cref="Label"/> 并存。</summary>
    public string LabelZh => _zh;

    /// <summary>在此传入完整 zh/en/ja 组。</summary>
    public ParamText LabelTri
    {
        // Returns a new ParamText on each read, with the same fallback to Chinese, so no slot is
        // null.
        get => new ParamText(_zh, _en ?? _zh, _ja ?? _zh);
        init
        {
            _zh = value.Zh ?? "";
            // Null En and Ja stay null, so both getters fall back to the Chinese text.
            _en = value.En;
            _ja = value.Ja;
        }
    }

    /// <summary>显式 (子选项 id, 需要可见)；为空表示无联动。</summary>
    public List<(string Id, bool Show)> Requires { get; init; } = new();

    public override string ToString() => Label;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>语言或外部翻译结果变化后刷新 <c>ComboBox</c> 项展示。</summary>
    internal void NotifyLabel()
    {
        // Only Label is re-announced; Value and LabelZh raise no notification.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
    }
}
#endregion

#region 工作区数据

/// <summary>折线一行：X/Y/Z 列。</summary>
public sealed class PointRow : INotifyPropertyChanged
{
    private double _x;
    private double _y;
    private double _z;
    private bool _isDuplicateStation;

    public double X
    {
        get => _x;
        set
        {
            // double.Equals treats NaN as equal to NaN, so writing NaN over an empty cell counts
            // as no change and raises no events.
            if (_x.Equals(value))
            {
                return;
            }
            _x = value;
            // Changed fires before the PropertyChanged notifications for the value and its text.
            Changed?.Invoke();
            Notify(nameof(X));
            Notify(nameof(XText));
        }
    }

    public double Y
    {
        get => _y;
        set
        {
            if (_y.Equals(value))
            {
                return;
            }
            _y = value;
            Changed?.Invoke();
            Notify(nameof(Y));
            Notify(nameof(YText));
        }
    }

    /// <summary>Z 值。</summary>
    public double Z
    {
        get => _z;
        set
        {
            if (_z.Equals(value))
            {
                return;
            }
            _z = value;
            Changed?.Invoke();
            Notify(nameof(Z));
            Notify(nameof(ZText));
        }
    }

    /// <summary>重复测站标记。</summary>
    public bool IsDuplicateStation
    {
        get => _isDuplicateStation;
        set
        {
            if (_isDuplicateStation == value)
            {
                return;
            }
            // Unlike the coordinates, this flag never raises Changed.
            _isDuplicateStation = value;
            Notify(nameof(IsDuplicateStation));
        }
    }

    /// <summary>数值列的编辑文本；空串表示 NaN。</summary>
    public string XText
    {
        get => FormatCell(_x);
        set
        {
            if (TryParseEditableCell(value, out var a))
            {
                X = a;
            }
            else
            {
                // Rejected text keeps the old value. Re-notifying XText makes the binding read
                // FormatCell again and restore the previous display.
                Notify(nameof(XText));
            }
        }
    }

    public string YText
    {
        get => FormatCell(_y);
        set
        {
            if (TryParseEditableCell(value, out var a))
            {
                Y = a;
            }
            else
            {
                Notify(nameof(YText));
            }
        }
    }

    public string ZText
    {
        get => FormatCell(_z);
        set
        {
            if (TryParseEditableCell(value, out var a))
            {
                Z = a;
            }
            else
            {
                Notify(nameof(ZText));
            }
        }
    }

    private static string FormatCell(double v)
    {
        if (double.IsNaN(v))
        {
            // NaN shows as an empty cell, which TryParseEditableCell reads back as NaN.
            return "";
        }

        // Uses up to six decimals, drops trailing zeros and ignores the culture, so 1.2345678
        // shows as "1.234568" and 2.50 shows as "2.5".
        return v.ToString("0.######", CultureInfo.InvariantCulture);
    }

    private static bool TryParseEditableCell(string? raw, out double val)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            // Blank or whitespace input is accepted as a missing value (NaN) rather than rejected.
            val = double.NaN;
            return true;
        }

        // Non-blank text is parsed by SmartSpreadsheetGrid.TryCleanNumericOrMissingCell, and its
        // third output is discarded.
        return SmartSpreadsheetGrid.TryCleanNumericOrMissingCell(raw, out val, out _);
    }

    public event Action? Changed;
    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notify(string n)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
#endregion
