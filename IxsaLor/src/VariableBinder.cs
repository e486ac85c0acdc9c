/*
 * Connects a shared variable and a property so a change in one is copied to the other, in one
 * direction or both, depending on the binding mode. The constructor subscribes to the HasChangedTo
 * events for the chosen direction, and Dispose removes those same handlers. The updating flag
 * stops a copy from echoing back when the other side's change event fires during the assignment.
 */
using FrameworkExtensions;


namespace IxsaLor
  {
  public enum VariableBinding
    {
    /// <summary>
    /// No handlers are attached, though Dispose still resets the property.
    /// </summary>
    None,
    VariableSetsProperty,
    PropertySetsVariable,
    TwoWay
    }

  abstract public class VariableBinder : System.IDisposable
    {
    public static bool IsLogging = false;

    public static VariableBinder Bind <T> ( ISharedVariable<T> variable, Property<T> property, VariableBinding binding )
      {
      return new VariableBinder<T> ( variable, property, binding );
      }

    abstract public void Dispose();
    }

  public class VariableBinder <T> : VariableBinder
    {
    public VariableBinder ( ISharedVariable<T> variable, Property<T> property, VariableBinding binding )
      {
      this.binding = binding;

      this.variable = variable;

      this.property = property;

      switch ( this.binding )
        {
        case VariableBinding.VariableSetsProperty:
          this.variable.HasChangedTo += UpdateProperty;

          break;

        case VariableBinding.PropertySetsVariable:
          this.property.HasChangedTo += UpdateVariable;
          
          break;

        case VariableBinding.TwoWay:
          this.variable.HasChangedTo += UpdateProperty;
          this.property.HasChangedTo += UpdateVariable;

          break;
        }
      }

    public override void Dispose()
      {
      switch ( binding )
        {
        case VariableBinding.VariableSetsProperty:
          variable.HasChangedTo -= UpdateProperty;

          break;

        case VariableBinding.PropertySetsVariable:
          property.HasChangedTo -= UpdateVariable;
          
          break;

        case VariableBinding.TwoWay:
          variable.HasChangedTo -= UpdateProperty;
          property.HasChangedTo -= UpdateVariable;

          break;
        }

      // After unsubscribing, the property is set to the default of T, e.g. null or 0. The variable
      // handler is already removed, so this reset does not reach the variable.
      UpdateProperty ( default ( T ) ); // an article that says you shouldn't do this as dispose but that's what I want in this context
      }

    void UpdateProperty ( T value )
      {
      // While a copy is in progress the reverse handler returns at once, so in TwoWay mode setting
      // the property does not write the same value back to the variable.
      if ( updating )
        return;

      if ( IsLogging )
        Diagnostics.Log ( "BIND {0} {1} V2P {2} >> {3}".Using ( binding, property.Name, property.Value, value ) );

      updating = true;

      property.Value = value;

      updating = false;
      }

    void UpdateVariable ( T value )
      {
      if ( updating )
        return;

      if ( IsLogging )
        Diagnostics.Log ( "BIND {0} {1} P2V {2} >> {3}".Using ( binding, property.Name, variable.Value, value ) );

      updating = true;

      variable.Value = value;

      updating = false;
      }

    VariableBinding binding;
    ISharedVariable<T> variable;
    Property<T> property;

    /// <summary>
    /// Shared by both handlers, so a copy in either direction blocks the other until the assignment
    /// returns.
    /// </summary>
    bool updating;
    }
  }
