/*
 * Counts a session's bytes and derives a smoothed rate. Increment adds to Total and Recent.
 * Periodic Update calls divide Recent by the time since Started to get Rate, track Peak, and halve
 * both once Window passes, so older traffic fades.
 */
using System;


namespace IxsaLor.Session
  {
  public class SessionCommunicationsStatus
    {
    public SessionCommunicationsStatus()
      {
      Reset();

      Window = TimeSpan.FromSeconds(5);
      }


    public long Total
      {
      get;
      private set;
      }


    long Recent;

    public float Rate;

    public float Peak;

    DateTime Started;

    DateTime LastIncrement;

    public TimeSpan Window;

    public int Messages;


    public void Increment(long bytes)
      {
      if (bytes > 0)
        {
        Total += bytes;
        Recent += bytes;
        LastIncrement = DateTime.Now;
        }
      }


    public void Update()
      {
      var now = DateTime.Now;

      // Two quiet seconds zero Recent, so Rate drops at once instead of decaying.
      if (now - LastIncrement > TimeSpan.FromSeconds(2))
        Recent = 0L;

      var span = now - Started;

      // For example, 5000 bytes over 5 s gives 1000 × 10 / 1000 = 10.
      Rate = Recent / (float)span.TotalSeconds * 10 / 1000;

      if (Rate > Peak)
        Peak = Rate;

      if (now > Started+Window)
        {
        // Halving both the span and Recent keeps the ratio, so 10000 bytes over 6 s becomes 5000
        // over 3 s.
        Started = now - TimeSpan.FromSeconds(span.TotalSeconds / 2);

        Recent /= 2;
        }
      }


    public void Reset()
      {
      Total = 0;
      Recent = 0;
      Rate = 0;
      Peak = 0;
      Started = DateTime.Now;
      Messages = 0;
      }


    public string Rates
      {
      get
        {
        if (Rate == 0 && Peak == 0)
          return string.Empty;

        return string.Format("{0:f2} - {1:f2}", Rate, Peak);
        }
      }
    }
  }
