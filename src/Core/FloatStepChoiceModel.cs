/*
 * Backs a settings-menu choice over a float range. MoveLeft and MoveRight step the value along a
 * grid that starts at min, and SetValue accepts any value inside the range. The grid step is the
 * smallest entry of a fixed list that covers the range in at most maxSteps steps.
 */
using System;
using System.Globalization;
using Silksong.ModMenu.Elements;
using Silksong.ModMenu.Models;

namespace RebalancedCrests.Core;

// Float counterpart of IntChoiceModel: steps between min and max on a rounded grid.
internal sealed class FloatStepChoiceModel : AbstractValueModel<float>, IChoiceModel<float>
{
    private static readonly float[] NiceSteps = { 0.01f, 0.02f, 0.05f, 0.1f, 0.2f, 0.25f, 0.5f, 1f, 2f, 5f, 10f };
    
    // Avoiding float-rounding
    private const float Epsilon = 0.0001f;

    private readonly float _min, _max, _step;
    private float _value;

    internal FloatStepChoiceModel(float min, float max, int maxSteps)
    {
        _min = min;
        _max = max;
        // Example: min 0, max 0.5 and maxSteps 10 skip 0.01 (50 steps) and 0.02 (25 steps) and
        // pick 0.05 (10 steps).
        _step = Array.Find(NiceSteps, step => (max - min) / step <= maxSteps + Epsilon);
        // Array.Find returns 0 when nothing fits; for example, a range of 1000 with 10 steps gets
        // a step of 100.
        if (_step == 0)
        {
            _step = (max - min) / maxSteps; // No nice step fits: split the range evenly
        }
        _value = min;
    }

    public override float GetValue() => _value;

    public override bool SetValue(float value)
    {
        // Values out of range are refused; values in range are stored as given, even when they are
        // off the grid.
        if (value < _min - Epsilon || value > _max + Epsilon)
        {
            return false;
        }
        if (_value != value)
        {
            _value = value;
            InvokeOnValueChanged();
        }
        return true;
    }

    /// <summary>
    /// Off-grid values snap to the nearest grid point on that side: with min 0 and step 0.05, 0.12
    /// moves left to 0.1 and right to 0.15, while 0.1 moves to 0.05 and 0.15.
    /// </summary>
    public bool MoveLeft() => MoveTo((float)Math.Ceiling((_value - _min) / _step - Epsilon) - 1f);

    public bool MoveRight() => MoveTo((float)Math.Floor((_value - _min) / _step + Epsilon) + 1f);

    /// <summary>
    /// Shows up to three decimals with a dot separator whatever the locale.
    /// </summary>
    public override LocalizedText DisplayString() => _value.ToString("0.###", CultureInfo.InvariantCulture);

    // Clamped to [min, max], rounded to 4 decimals.
    private bool MoveTo(float gridIndex)
    {
        // At either end the clamped target equals the current value, so the move returns false and
        // raises no change.
        float target = (float)Math.Round(Math.Min(_max, Math.Max(_min, _min + gridIndex * _step)), 4);
        if (Math.Abs(target - _value) < Epsilon)
        {
            return false;
        }
        _value = target;
        InvokeOnValueChanged();
        return true;
    }
}
