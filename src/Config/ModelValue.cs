using DevExpress.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelnoTec.Common;

namespace TorroNix.Config;

/// <summary> View model of a ConfigModel entry</summary>
internal abstract class ModelValue : ViewModelBase
{
    /// <summary>
    /// Return if local value has been changed compared to server value
    /// </summary>
    public abstract bool HasChanged { get; }

    /// <summary>
    /// Returns if local value can be revered to default
    /// </summary>
    public abstract bool CanRevertToDefault { get; }

    /// <summary> Revert to server value</summary>
    public abstract void Revert();
    /// <summary> Revert to default value</summary>
    public abstract void RevertToDefault();

    /// <summary>
    /// Apply local value into server value and remove has changed state
    /// </summary>
    public abstract void Apply();
}

/// <summary>
/// Typesafe model config entry
/// </summary>
/// <typeparam name="T"></typeparam>
internal class ModelValue<T> : ModelValue
{
    /// <summary> Reference to model config value</summary>
    public IModelSource<T> ConfigValue
    {
        get { return GetProperty(() => ConfigValue); }
        private set { SetProperty(() => ConfigValue, value); }
    }

    /// <summary>
    /// Local value that is bound against view ui
    /// </summary>
    public T Value
    {
        get { return GetProperty(() => Value); }
        set { SetProperty(() => Value, value); }
    }

    /// <summary> Constructor </summary>
    /// <param name="cfg"></param>
    public ModelValue(IModelSource<T> cfg)
    {
        ConfigValue = cfg;
        // The local value is a clone so UI edits do not mutate the server value until Apply.
        Value       = cfg.Clone(cfg.Value);
    }

    /// <summary>
    /// Return 'true' if local value has been changed, returns 'false' if local value equals server value
    /// </summary>
    public override bool HasChanged
    {
        get
        {
            // Reference equality is a shortcut; otherwise the source's own Equal decides, so
            // clone-based copies still compare as unchanged.
            if (ReferenceEquals(Value, ConfigValue.Value))
                return false;
            return !ConfigValue.Equal(Value, ConfigValue.Value);
        }
    }

    /// <summary>
    /// Return 'true' if local value can be reverted to default, else returns 'false'
    /// </summary>
    public override bool CanRevertToDefault
    {
        // Read-only entries can never be reverted to default, even when they differ from it.
        get { return ConfigValue.CanModify && !ConfigValue.Equal(Value, ConfigValue.DefaultValue); }
    }

    /// <summary>
    /// Revert local value to server value, remove HasChanged state
    /// </summary>
    public override void Revert()
    {
        Value = ConfigValue.Clone(ConfigValue.Value);
    }

    /// <summary>
    /// Revert local value to default value, this will also set HasChanged if server value isn't default value
    /// </summary>
    public override void RevertToDefault()
    {
        // Does nothing when the entry is read-only or already equals the default.
        if(CanRevertToDefault)
            Value = ConfigValue.Clone(ConfigValue.DefaultValue);
    }

    /// <summary>
    /// Write local value back into server value, remove HasChanged state
    /// </summary>
    public override void Apply()
    {
        // For read-only entries Apply is a no-op, so HasChanged can stay true after saving.
        if (ConfigValue.CanModify)
            ConfigValue.Value = ConfigValue.Clone(Value);
    }

    /// <summary>
    /// Return 'true' if ui is allowed to change 'Value'
    /// </summary>
    public bool CanModify
    {
        get { return ConfigValue.CanModify; }
    }
}

/// <summary>
/// Config tree item that collects ModelValue properties by reflection and saves, rolls back and
/// resets them together.
/// </summary>
internal class ModelValuesItem : ConfigTreeItemBase
{
    readonly List<ModelValue> m_Values = new List<ModelValue>();

    /// <summary> Constructor </summary>
    /// <param name="parent"></param>
    /// <param name="id"></param>
    /// <param name="name"></param>
    public ModelValuesItem(ConfigTreeItemBase parent, string id, string name)
        : base(parent, id, name)
    {
    }

    /// <summary> Constructor </summary>
    /// <param name="model"></param>
    /// <param name="id"></param>
    /// <param name="name"></param>
    public ModelValuesItem(ConfigModel model, string id, string name)
        : base(model, id, name)
    {
    }

    /// <summary>
    /// Call this at the end of a derived classes constructor
    /// </summary>
    protected void InitModelValues()
    {
        // Picks up every public ModelValue property; it must run after derived constructors set
        // these properties, or null entries are added.
        m_Values.AddRange(GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy).Where(a => typeof(ModelValue).IsAssignableFrom(a.PropertyType)).Select(a => (ModelValue)a.GetValue(this)));

        foreach (var lst in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy).Where(a => a.PropertyType.GetInterfaces().Contains(typeof(System.Collections.IEnumerable))))
        {
            // Enumerable properties contribute only when they are sequences of ModelValue; other
            // collections are skipped.
            if (lst.GetValue(this) is IEnumerable<ModelValue> val)
                m_Values.AddRange(val.Where(a => typeof(ModelValue).IsAssignableFrom(a.GetType())));
        }
    }

    /// <summary> Value list </summary>
    protected List<ModelValue> Values
    {
        get { return m_Values; }
    }

    /// <inheritdoc />
    public override bool HasChanged
    {
        get { return Values.Any(a => a.HasChanged) || base.HasChanged; }
    }

    /// <summary> Returns if values on this config item can be reverted to default </summary>
    public override bool CanRevertToDefault
    {
        // True if at least one value can be reset; an item with no values reports false.
        get { return Values.Any(a => a.CanRevertToDefault); }
    }

    /// <summary> If value changed push local values to servers config </summary>
    /// <param name="allowException"></param>
    public override void PerformSave(bool allowException)
    {
        try
        {
            // Base save runs first, then every value is applied and the config manager persists
            // once; any exception aborts the remaining applies.
            base.PerformSave(allowException);
            Values.ForEach(a => a.Apply());
            Singleton<ConfigManager, ConfigManager>.Instance.Save();
        }
        catch (Exception ex)
        {
            if (allowException)
                throw;
            ShowSaveError(ex.Message);
        }
    }

    /// <summary> Roll back all values on this to their server value</summary>
    public override void PerformRollback()
    {
        base.PerformRollback();
        Values.ForEach(a => a.Revert());
    }

    /// <inheritdoc />
    public override void PerformRevertToDefault()
    {
        base.PerformRevertToDefault();
        Values.ForEach(a => a.RevertToDefault());
    }

    /// <inheritdoc />
    public virtual bool IsEditable
    {
        get { return true; }
    }
}
