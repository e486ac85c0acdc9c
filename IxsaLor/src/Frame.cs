/*
 * Defines the frame problem types and the helpers that cut a byte stream into frames and escape or
 * unescape frame contents. Split turns bytes into frames at a delimiter byte. Enscape prefixes
 * each delimiter or escape byte with the escape byte and XORs it with a mask, so neither can
 * appear raw in a payload, and Unscape reverses this; both come in observable and list forms. The
 * obsolete helpers add or strip a two-byte sequence number and an XOR check byte, join frames with
 * delimiters, or split a buffer on a multi-byte delimiter on a worker thread.
 */
using System;
using System.Collections.Generic;

using FrameworkExtensions;


namespace IxsaLor
  {
  public class FrameProblem : CommunicationsProblem
    {
    }

  public class MissingFrameProblem : FrameProblem
    {
    public MissingFrameProblem ( int count )
      {
      Count = count;

      // Wording follows the count, e.g. 1 gives "1 frame was missed." and 3 gives "3 frames were
      // missed.".
      Message = string.Format ( "{0} frame{1} {2} missed.", count, count == 1 ? string.Empty : "s", count == 1 ? "was" : "were" );
      }

    public int Count { get; private set; }
    }

  public class BadFrameProblem : FrameProblem
    {
    /// <summary>
    /// Bad frames are dumped compressed, with offsets, in hex and as bytes.
    /// </summary>
    protected override ListExtensions.DumpFlags[] DiagnosticBytesDumpFlags => new[] { ListExtensions.DumpFlags.Compress, ListExtensions.DumpFlags.Offsets, ListExtensions.DumpFlags.Hex, ListExtensions.DumpFlags.Bytes };
    }

  public static class FrameExtensions
    {
    // used in unscape/unframe to detect raw frames that are too small
    static readonly int EmptyFrameLength = 3;


    /// <summary>
    /// Collects the bytes between delimiters into one list per frame. The frame variable is created
    /// once per call, outside Observable.Create, so all subscriptions to the returned observable
    /// share it.
    /// </summary>
    public static IObservable<IList<byte>> Split ( this IObservable<byte> source, byte delimiter, bool keepEmpty = false, bool keepLeading = false, bool keepTrailing = false, int startCapacity = 0 )
      {
      // A null frame means no delimiter has been seen yet and keepLeading is off, so incoming
      // bytes are discarded until the first delimiter.
      IList<byte> frame = keepLeading ? new List<byte> ( startCapacity ) : null;

      return Observable.Create<IList<byte>> 
        ( 
        observer => 
          source.Subscribe 
            ( 
            value =>
              {
              // Each delimiter closes the current frame and starts a fresh list, so an emitted
              // list is never added to again. For example, with delimiter 7E, the input 7E 01 02
              // 7E 7E 03 emits [01 02] and skips the empty frame unless keepEmpty is set. The
              // trailing [03] is emitted at completion only with keepTrailing.
              if ( value == delimiter )
                {
                if ( frame != null )
                  if ( frame.Count > 0 || keepEmpty )
                    observer.OnNext ( frame );
              
                frame = new List<byte> ( startCapacity );
                }
              else
                {
                if ( frame != null )
                  frame.Add ( value );
                }
              }, 

            () =>
              {
              // flush the last item
              if ( keepTrailing && frame != null )
                if ( frame.Count > 0 || keepEmpty )
                  observer.OnNext ( frame );

              // this has to be last so wired subscribers can do thread work
              // and not being snuffed due to the disposing happening as a consequence

              observer.OnCompleted();
              }
            )
        );
      }

    /// <summary>
    /// Scans the buffer on a thread started by Threads.Invoke for each subscriber and emits the
    /// bytes between each pair of consecutive delimiter matches; bytes before the first match and
    /// after the last are not emitted.
    /// </summary>
    [Obsolete]
    public static IObservable<IList<byte>> Split ( this IList<byte> buffer, IList<byte> delimiter )
      {
      // An empty delimiter would match at every position without advancing i, so it is rejected.
      if ( delimiter == null || delimiter.Count == 0 )
        throw new ArgumentException ( "delimiter" );

      return Observable.Create<IList<byte>> 
        ( 
        observer => 
          {
          var disposed = false;

          Threads.Invoke
            ( 
            () =>
              {
              try
                {
                var first = -1;
                var i = 0;
            
                // The scan stops once fewer than delimiter.Count bytes remain, because no whole
                // delimiter could start there.
                while ( !disposed && i <= buffer.Count - delimiter.Count )
                  {
                  var match = true;

                  for ( var j = 0; j < delimiter.Count; j++ )
                    if ( buffer[i++] != delimiter[j] )
                      {
                      // The scan goes on from the byte after this try's start, so a delimiter
                      // that begins inside the partly matched bytes is still found.
                      i -= j;
                      match = false;
                      break;
                      }

                  if ( match )
                    {
                    // After a match, i points just past the delimiter, so first marks where the
                    // next slice begins. For example, with delimiter AA BB and buffer AA BB 01 02
                    // AA BB, first becomes 2. The second match leaves i at 6, so the slice length
                    // is 6 - 2 - 2 = 2, giving 01 02.
                    if ( first < 0 )
                      first = i;
                    else
                      {
                      var length = ( i - delimiter.Count ) - first;

                      var slice = buffer.Slice ( first, length );

                      if ( !disposed )
                        observer.OnNext ( slice );

                      first = i;
                      }
                    }
                  }

                if ( !disposed )
                  observer.OnCompleted();
                }

              catch ( Exception e )
                {
                observer.OnError ( e );
                }
              }
            );

          // Disposing only sets the flag, so the loop stops at its next check and sends no further
          // notifications.
          return () => disposed = true;
          }
        );
      }

    /// <summary>
    /// Flattens each list into bytes and writes the delimiter after every list, including the last
    /// one.
    /// </summary>
    [Obsolete]
    public static IObservable<byte> Delimit ( this IObservable<IList<byte>> source, byte delimiter )
      {
      return Observable.Create<byte> 
        ( 
        observer => 
          source.Subscribe
            ( 
            list =>
              {
              foreach ( var item in list )
                observer.OnNext ( item );

              observer.OnNext ( delimiter );
              }, 

            observer.OnCompleted 
            )
        );
      }
      
    /// <summary>
    /// Escapes a byte stream so the delimiter never appears in it: each delimiter or escape byte is
    /// sent as the escape byte followed by the original XOR mask. For example, with delimiter 7E,
    /// escape 7D and mask 20, an input byte 7E goes out as 7D 5E.
    /// </summary>
    public static IObservable<byte> Enscape 
      ( 
      this IObservable<byte> source, 
      byte delimiter, 
      byte escape, 
      byte mask 
      )
      {
      return Observable.Create<byte>
        (
        observer =>
          source.Subscribe
            ( 
            value =>
              {
              if ( value == delimiter || value == escape )
                {
                value = (byte)( value ^ mask );

                observer.OnNext ( escape );
                observer.OnNext ( value );
                }
              else
                observer.OnNext ( value );
              }, 

            observer.OnCompleted 
            )
        );
      }

    /// <summary>
    /// Undoes Enscape by dropping each escape byte and XORing the byte after it with mask; this
    /// form never looks for the delimiter. The unmaskNext flag is created per call, so all
    /// subscriptions to the returned observable share it.
    /// </summary>
    public static IObservable<byte> Unscape 
      ( 
      this IObservable<byte> source, 
      byte escape, 
      byte mask 
      )
      {
      var unmaskNext = false;

      return Observable.Create<byte>
        (
        observer =>
          source.Subscribe
            ( 
            value =>
              {
              // Two escape bytes in a row only set the flag twice, so the second one is dropped
              // rather than unmasked.
              if ( value == escape )
                unmaskNext = true;
              else
                {
                if ( unmaskNext )
                  {
                  value = (byte)( value ^ mask );
                    
                  unmaskNext = false;
                  }

                observer.OnNext ( value );
                }
              }, 

            observer.OnCompleted 
            )
        );
      }

    /// <summary>
    /// The list forms of Enscape and Unscape, for codecs that work on whole frames.
    /// </summary>
    public static List<byte> Enscape ( this IList<byte> source, byte delimiter, byte escape, byte mask )
      {
      // The capacity leaves room for two escaped bytes beyond the input length; further escapes
      // just grow the list.
      var result = new List<byte> ( source.Count + 2 );

      foreach ( var value in source )
        if ( value == delimiter || value == escape )
          {
          result.Add ( escape );
          result.Add ( (byte)( value ^ mask ) );
          }
        else
          result.Add ( value );

      return result;
      }

    /// <summary>
    /// An escape byte at the very end is dropped with nothing unmasked, so the output is never
    /// longer than the input.
    /// </summary>
    public static List<byte> Unscape ( this IList<byte> source, byte escape, byte mask )
      {
      var result = new List<byte> ( source.Count );
      var unmaskNext = false;

      foreach ( var value in source )
        if ( value == escape )
          unmaskNext = true;
        else
          {
          // The flag is cleared after every non-escape byte, so only the byte right after an
          // escape is unmasked.
          result.Add ( unmaskNext ? (byte)( value ^ mask ) : value );
          unmaskNext = false;
          }

      return result;
      }

    /// <summary>
    /// Wraps one frame as high sequence byte, low sequence byte, payload, then a check byte that is
    /// the XOR of both sequence bytes and every payload byte. For example, sequence 0x0102 with
    /// payload 05 gives 01 02 05 06, since 01^02^05 = 06. The sequence bytes go out before the
    /// first payload byte, or at completion if the payload was empty.
    /// </summary>
    [Obsolete]
    public static IObservable<byte> Enframe_Obsolete ( this IObservable<byte> source, ushort sequence )
      {
      var hi = sequence.HighByte();
      var lo = sequence.LowByte();

      var check = (byte)( hi ^ lo );

      // The check and first flag are created per call, so they carry over between subscriptions to
      // the same returned observable.
      var first = true;

      return Observable.Create<byte>
        (
        observer =>
          source.Subscribe
            ( 
            value =>
              {
              if ( first )
                {
                observer.OnNext ( hi );
                observer.OnNext ( lo );

                first = false;
                }
        
              check = (byte)( check ^ value );

              observer.OnNext ( value );
              },

            () =>
              {
              if ( first )
                {
                observer.OnNext ( hi );
                observer.OnNext ( lo );
                }
        
              observer.OnNext ( check );
              observer.OnCompleted();
              }
            )
        );
      }

    /// <summary>
    /// Buffers the whole frame until completion and then checks it. The first two bytes form the
    /// sequence, and the middle bytes are emitted while being XORed into the check. The last byte
    /// must equal that check. Payload bytes are emitted before the comparison, so an observer can
    /// receive bytes followed by a Bad checksum error.
    /// </summary>
    [Obsolete]
    public static IObservable<byte> Unframe_Obsolete ( this IObservable<byte> source, Action<ushort> Sequence )
      {
      var frame = new List<byte>();

      return Observable.Create<byte>
        (
        observer =>
          source.Subscribe
            ( 
            value => frame.Add ( value ),
        
            () => 
              {
              // Three bytes is the smallest frame: two sequence bytes, an empty payload and the
              // check byte.
              if ( frame.Count < EmptyFrameLength )
                {
                observer.OnError ( new Exception ( "Invalid frame length" ) );

                return;
                }

              var hi = frame[0];
              var lo = frame[1];

              var sequence = hi.ShiftIn ( lo );

              var check = (byte)( hi ^ lo );

              for ( var i = 2; i < frame.Count - 1; i++ )
                {
                var item = frame[i];

                check = (byte)( check ^ item );

                observer.OnNext ( item );
                }

              if ( check != frame[frame.Count - 1] )
                {
                observer.OnError ( new Exception ( "Bad checksum" ) );

                return;
                }

              // The sequence is reported only after the check byte matched.
              if ( Sequence != null )
                Sequence ( sequence );

              observer.OnCompleted();
              }
            )
        );
      }
    }
  }
