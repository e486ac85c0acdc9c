/*
 * Holds name/value text pairs keyed by lower-cased name and converts them to and from a stream of
 * terminated "name=value" strings. Set is the single place entries are added or changed, and both
 * the Information setter and DecodeFrom go through it. Lookups lower-case the name the same way,
 * while each stored pair keeps the name as first given, for output.
 */
using System.Collections.Generic;

using FrameworkExtensions;


namespace IxsaLor
  {
  abstract class InformationMessage : Message
    {
    public override int MinimumCodedLength => 0;

    public override int MaximumCodedLength => 0x7FFF;

    /// <summary>
    /// Write-only: assigning a list merges its pairs into the existing entries rather than
    /// replacing them, and a later pair with the same name overwrites an earlier one.
    /// </summary>
    public List<NameValuePair> Information
      {
      set 
        {
        foreach ( var pair in value )
          Set ( pair.Name, pair.Value ); 
        }
      }
      
    public List<string> GetNames()
      {
      List<string> names = new List<string>();

      foreach ( var pair in information.Values )
        names.Add ( pair.Name );

      return names;
      }

    public bool Has ( string name )
      {
      var key = name.ToLower();

      return information.ContainsKey ( key );
      }

    public virtual string Get ( string name, string defaultValue = null )
      {
      var key = name.ToLower();

      if ( information.ContainsKey ( key ) )
        return information[key].Value;
      else
        return defaultValue;
      }

    /// <summary>
    /// Returns defaultValue both when the name is absent and when its value does not parse as an
    /// int, e.g. "12" gives 12 but "12a" gives the default.
    /// </summary>
    public int GetNumber ( string name, int defaultValue = 0 )
      {
      if ( !Has ( name ) )
        return defaultValue;

      int number;

      if ( int.TryParse ( Get ( name ), out number ) )
        return number;

      return defaultValue;
      }

    /// <summary>
    /// When the key already exists only the value changes, so the first casing of the name is kept;
    /// setting "Rate" after "RATE" still outputs "RATE".
    /// </summary>
    public void Set ( string name, string value )
      {
      var key = name.ToLower();

      if ( information.ContainsKey ( key ) )
        information[key].Value = value;
      else
        information.Add ( key, new NameValuePair { Name = name, Value = value } );    
      }

    // public interface

    public void EncodeTo ( IDataStream stream )
      {
      // Each pair becomes one terminated string, name then '=' then value, which DecodeFrom reads
      // back by splitting at the first '='.
      foreach ( var nameValue in information.Values )
        stream.WriteTerminatedString ( string.Format ( "{0}={1}", nameValue.Name, nameValue.Value ) );
      }

    /// <summary>
    /// Reads terminated strings until the stream is empty and stops at the first bad entry with a
    /// problem carrying the whole buffer; entries set before that point stay in the dictionary.
    /// </summary>
    public IProblem DecodeFrom ( IDataStream stream, int maximumKeyValueLength, IList<byte> buffer )
      {
      while ( stream.RemainingBytes > 0 )
        {
        string line;

        if ( !Message.ReadTerminatedString ( out line, stream, maximumKeyValueLength, false ) )
          {
          return new MessageProblem
            {
            Message = "Invalid or corrupted information field",
            DiagnosticBytes = buffer
            };
          }

        // Split on the first '=' only, so a value that itself contains '=' is kept whole.
        var parts = line.Split ( new[] { '=' }, 2 );

        if ( parts.Length != 2 )
          {
          return new MessageProblem
            {
            Message = "Invalid or corrupted information field.  Could not parse.",
            DiagnosticBytes = buffer
            };
          }

        var key = parts[0].Trim();
        var value = parts[1].Trim();

        // Both parts were trimmed, so an entry such as " =x" or "rate= " counts as empty and is
        // rejected.
        if ( key.Length == 0 || value.Length == 0 )
          {
          return new MessageProblem
            {
            Message = "Missing name or value in information field.  Empty name or value.",
            DiagnosticBytes = buffer
            };
          }

        Set ( key, value );
        }

      return null;
      }

    public override string ToString()
      {
      var buffer = new System.Text.StringBuilder();
      
      foreach ( var pair in information.Values )
        buffer.AppendFormat ( "{0}: {1}{2}", pair.Name, pair.Value, System.Environment.NewLine );

      return buffer.ToString();
      }

    //------------------------ interface/utility ------------------------

    Dictionary<string,NameValuePair> information = new Dictionary<string,NameValuePair>();
    }
  }
