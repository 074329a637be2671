/*
 * Stand-in for the mod-menu plug-in: the interface a plug-in implements to give its own screen,
 * the value and choice models, choice elements and a screen that lists them. Select stands in for
 * the menu's cursor; ToString prints the screen as it would show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Silksong.ModMenu.Elements;
using Silksong.ModMenu.Models;
using Silksong.ModMenu.Screens;

namespace Silksong.ModMenu.Plugin
{
    public interface IModMenuCustomMenu
    {
        AbstractMenuScreen BuildCustomMenu();
    }
}

namespace Silksong.ModMenu.Elements
{
    public readonly struct LocalizedText(string text)
    {
        public static implicit operator LocalizedText(string text) => new(text);

        public override string ToString() => text ?? "";
    }

    public abstract class MenuElement
    {
        public abstract string Render();
    }

    public sealed class TextLabel(LocalizedText text) : MenuElement
    {
        public override string Render() => $"-- {text} --";
    }

    public abstract class SelectableElement : MenuElement
    {
        public event Action OnSelected;

        public void Select() => OnSelected?.Invoke();
    }

    public sealed class ChoiceElement<T>(LocalizedText label, IChoiceModel<T> model, LocalizedText description) : SelectableElement
    {
        public LocalizedText Label => label;
        public LocalizedText Description => description;
        public IChoiceModel<T> Model => model;

        public override string Render() => $"{label}: < {model.DisplayString()} >";
    }
}

namespace Silksong.ModMenu.Models
{
    public interface IValueModel<T>
    {
        event Action<T> OnValueChanged;

        T GetValue();

        bool SetValue(T value);

        LocalizedText DisplayString();
    }

    public interface IChoiceModel<T> : IValueModel<T>
    {
        bool MoveLeft();

        bool MoveRight();
    }

    public abstract class AbstractValueModel<T> : IValueModel<T>
    {
        public event Action<T> OnValueChanged;

        public abstract T GetValue();

        public abstract bool SetValue(T value);

        public virtual LocalizedText DisplayString() => GetValue()?.ToString() ?? "";

        protected void InvokeOnValueChanged() => OnValueChanged?.Invoke(GetValue());
    }

    /// <summary>Steps through a list of values, stopping at either end.</summary>
    public class ListChoiceModel<T>(IReadOnlyList<T> values, Func<T, string> display = null) : AbstractValueModel<T>, IChoiceModel<T>
    {
        private int _index;

        public override T GetValue() => values[_index];

        public override bool SetValue(T value)
        {
            int index = values.ToList().IndexOf(value);
            return index >= 0 && MoveTo(index);
        }

        public bool MoveLeft() => MoveTo(_index - 1);

        public bool MoveRight() => MoveTo(_index + 1);

        public override LocalizedText DisplayString() => display?.Invoke(GetValue()) ?? GetValue()?.ToString() ?? "";

        private bool MoveTo(int index)
        {
            if (index < 0 || index >= values.Count)
            {
                return false;
            }
            if (index != _index)
            {
                _index = index;
                InvokeOnValueChanged();
            }
            return true;
        }
    }

    public sealed class IntChoiceModel(int min, int max) : ListChoiceModel<int>(Enumerable.Range(min, max - min + 1).ToList());
}

namespace Silksong.ModMenu.Screens
{
    public abstract class AbstractMenuScreen(LocalizedText title)
    {
        public LocalizedText Title => title;

        public abstract IReadOnlyList<MenuElement> Elements { get; }

        public override string ToString() =>
            string.Join(Environment.NewLine, Elements.Select(e => e.Render()).Prepend($"== {title} =="));
    }

    public sealed class SimpleMenuScreen(LocalizedText title) : AbstractMenuScreen(title)
    {
        private readonly List<MenuElement> _elements = new();

        public override IReadOnlyList<MenuElement> Elements => _elements;

        public void Add(MenuElement element) => _elements.Add(element);
    }
}
