/*
 * Holds a three-layer weather picture (heights, visibility, clouds, wind, turbulence,
 * precipitation, icing) plus surface QNH, temperature and dew point, and keeps it consistent for
 * the selected simulator family. SetSimulator picks the family, which decides height limits, wind
 * caps and some field coupling. Update then applies "||"-separated "layer::field::value" items in
 * order, and each height change runs through AdjustHeights so layers stay stacked and under the
 * family's ceiling. The To* methods render the same state as METAR-style text, as binary packets
 * for XPlane and ELITE, or as a delimited string. ToFSXMetar and ToXPlaneMessage also recompute
 * DewPoint, which ToMessage then reports.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VeldaTor
{
  [Serializable]
  public class WeatherState
  {
    /// <summary>
    /// The family decides the ceiling and increment in AdjustHeights, the wind cap in Update, and
    /// whether visibility and coverage constrain each other.
    /// </summary>
    private enum Simulators
    {
      FlightSim = 0,
      XPlane = 1,
      ELITE = 2
    }

    /// <summary>
    /// Each per-layer array has three entries, index 0 being the lowest layer; Update indexes them
    /// directly with the incoming layer number, so only 0 to 2 are valid.
    /// </summary>
    private int[] Bases = new int[3];
    private int[] Tops = new int[3];
    private int[] VisibilityIndices = new int[3];
    private int[] CloudCoverages = new int[3];
    private int[] WindSpeeds = new int[3];
    private int[] WindDirections = new int[3];
    private int[] TurbulenceIndices = new int[3];
    private int[] PrecipitationTypeIndices = new int[3];
    private int[] PrecipitationIntensityIndices = new int[3];
    private int[] IcingRateIndices = new int[3];
    private int QNH;
    /// <summary>
    /// Treated as Fahrenheit wherever it is converted.
    /// </summary>
    private int Temperature;
    /// <summary>
    /// Update never sets this; ToFSXMetar and ToXPlaneMessage overwrite it with a derived value.
    /// </summary>
    private int DewPoint;
    private Simulators RunningSimulator;
    /// <summary>
    /// Only a layer-0 "type" item on XPlane sets this; while it is true, layer 0 is kept deep
    /// enough for its precipitation intensity.
    /// </summary>
    private bool IsStorming = false;
    /// <summary>
    /// ToPlainMetar formats this as its timestamp.
    /// </summary>
    private DateTime LastUpdate;

    /// <summary>
    /// Leaves every array zeroed and RunningSimulator at FlightSim, the enum's zero value, with no
    /// height clamping applied.
    /// </summary>
    public WeatherState()
    {
    }

    public WeatherState(string simulator)
    {
      // Runs first, but the heights below are assigned directly, so AdjustHeights is not applied
      // to these defaults.
      SetSimulator(simulator);

      IsStorming = false;
      Bases = new int[] { 2000, 8000, 18000 };
      Tops = new int[] { 5000, 15000, 20000 };
      for (int i = 0; i < 3; i++)
      {
        VisibilityIndices[i] = 0;
        CloudCoverages[i] = 0;
        WindSpeeds[i] = 0;
        // A stored 360 and a stored 0 both go out as 0 in the packets, which take the direction
        // modulo 360.
        WindDirections[i] = 360;
        TurbulenceIndices[i] = 0;
        PrecipitationTypeIndices[i] = 0;
        PrecipitationIntensityIndices[i] = 0;
        IcingRateIndices[i] = 0;
      }
      QNH = 2992;
      Temperature = 59;
      DewPoint = 41;

      LastUpdate = DateTime.Now;
    }

    /// <summary>
    /// Unrecognized strings, null included, leave RunningSimulator unchanged.
    /// </summary>
    public void SetSimulator(string simulator)
    {
      switch (simulator)
      {
        case "P3Dv3":
          RunningSimulator = Simulators.FlightSim;
          break;
        case "P3Dv4":
          RunningSimulator = Simulators.FlightSim;
          break;
        case "P3Dv5":
          RunningSimulator = Simulators.FlightSim;
          break;
        case "XPLN":
          RunningSimulator = Simulators.XPlane;
          break;
        case "XPLNv11":
          RunningSimulator = Simulators.XPlane;
          break;
        case "ELITEv9":
          RunningSimulator = Simulators.ELITE;
          break;
      }
    }

    /// <summary>
    /// Layers shift lowest first, with a clamp after each edit. Moving layer 0 up can push layer 1
    /// up before layer 1 gets its own offset, and the ceiling clamp can stop a layer short of the
    /// full offset.
    /// </summary>
    public void OffsetLayerHeights(int offset)
    {
      for (int i = 0; i < 3; i++)
      {
        Bases[i] += offset;
        // The base is clamped first, so a raised base pushes the top up; the top is then offset
        // and clamped against that new base.
        AdjustHeights(i, true);
        Tops[i] += offset;
        AdjustHeights(i, false);
      }
    }

    /// <summary>
    /// Items apply left to right, so later items see the effects of earlier ones. A non-numeric
    /// field makes int.Parse throw. Fewer than three components, or a layer outside 0 to 2, throws
    /// an index exception. Unknown field names are ignored. LastUpdate changes only when every item
    /// succeeds.
    /// </summary>
    public void Update(string message)
    {
      string[] LayerSeparator = new string[] { "||" };
      string[] ComponentSeparator = new string[] { "::" };
      string[] Layers = message.Split(LayerSeparator, StringSplitOptions.RemoveEmptyEntries);
      foreach (string Layer in Layers)
      {
        string[] Components = Layer.Split(ComponentSeparator, StringSplitOptions.RemoveEmptyEntries);

        int LayerIndex = int.Parse(Components[0]);
        int Value = int.Parse(Components[2]);

        switch (Components[1])
        {
          case "base":
            Bases[LayerIndex] = Value;
            AdjustHeights(LayerIndex, true);
            break;

          case "top":
            Tops[LayerIndex] = Value;
            AdjustHeights(LayerIndex, false);
            break;

          case "visibility":
            VisibilityIndices[LayerIndex] = Value;
            // On FlightSim, a visibility index below 3 caps coverage at 5, so overcast drops to
            // broken.
            if ((RunningSimulator == Simulators.FlightSim) && (Value < 3))
            {
              CloudCoverages[LayerIndex] = Math.Min(CloudCoverages[LayerIndex], 5);
            }
            break;

          case "coverage":
            // Maps input 0..3 to coverage codes 0, 2, 5, 8 (3*1-1=2, 3*2-1=5, 3*3-1=8); the Max
            // keeps 0 from becoming -1. The coverage converters and PlainClouds recognize only
            // these codes.
            CloudCoverages[LayerIndex] = Math.Max(0, Value * 3 - 1);
            if ((RunningSimulator == Simulators.FlightSim) && (CloudCoverages[LayerIndex] > 5))
            {
              // On FlightSim, overcast forces visibility index 4, the lowest value
              // FSXVisibilityFromIndex lists.
              VisibilityIndices[LayerIndex] = 4;
            }
            // Below broken, the precipitation type is cleared; the "type" case does the reverse
            // and raises coverage to at least 5.
            if (CloudCoverages[LayerIndex] < 5)
            {
              PrecipitationTypeIndices[LayerIndex] = 0;
            }
            break;

          case "speed":
            // Speeds are clipped, not rejected: 180 becomes 150 on XPlane and 60 on ELITE, and
            // stays 180 otherwise.
            int SpeedMax;
            switch (RunningSimulator)
            {
              case Simulators.XPlane:
                {
                  SpeedMax = 150;
                  break;
                }
              case Simulators.ELITE:
                {
                  SpeedMax = 60;
                  break;
                }
              default:
                {
                  SpeedMax = 200;
                  break;
                }
            }
            WindSpeeds[LayerIndex] = Math.Min(Value, SpeedMax);
            break;

          case "direction":
            WindDirections[LayerIndex] = Value;
            break;

          case "turbulence":
            TurbulenceIndices[LayerIndex] = Value;
            break;

          case "type":
            PrecipitationTypeIndices[LayerIndex] = Value;
            // Any precipitation forces at least broken cover (code 5) on this layer.
            if (Value > 0) CloudCoverages[LayerIndex] = Math.Max(CloudCoverages[LayerIndex], 5);

            // Only XPlane layer 0 drives the storm flag; any type value other than 2 clears it.
            if ((RunningSimulator == Simulators.XPlane) && (LayerIndex == 0))
            {
              IsStorming = (Value == 2);
              if (IsStorming)
              {
                // Depth is 2000 plus a third, two thirds or all of 20000 for intensity 0, 1 or 2,
                // giving 8666, 15333 or 22000. The top is capped at 46000, then the base drops if
                // needed to keep the full depth. Example: base 40000 at intensity 2 gives top
                // 46000 and base 24000.
                int Difference = 2000 + (int)(20000 * (((double)PrecipitationIntensityIndices[LayerIndex] + 1) / 3));
                Tops[LayerIndex] = Math.Min(Bases[LayerIndex] + Difference, 50000 - (2 - LayerIndex) * 2000);
                Bases[LayerIndex] = Math.Min(Bases[LayerIndex], Tops[LayerIndex] - Difference);
                // Re-clamps layer 0 with the storm thickness and pushes the upper layers clear of
                // it.
                AdjustHeights(LayerIndex, true);
              }
            }
            break;

          case "intensity":
            PrecipitationIntensityIndices[LayerIndex] = Value;
            // Repeats the storm resize so layer 0's depth follows the new intensity.
            if (IsStorming && (LayerIndex == 0))
            {
              int Difference = 2000 + (int)(20000 * (((double)PrecipitationIntensityIndices[LayerIndex] + 1) / 3));
              Tops[LayerIndex] = Math.Min(Bases[LayerIndex] + Difference, 50000 - (2 - LayerIndex) * 2000);
              Bases[LayerIndex] = Math.Min(Bases[LayerIndex], Tops[LayerIndex] - Difference);
              AdjustHeights(LayerIndex, true);
            }
            break;

          case "icing":
            IcingRateIndices[LayerIndex] = Value;
            break;

          // qnh and temperature are surface values, so the parsed layer index is unused here.
          case "qnh":
            QNH = Value;
            break;

          case "temperature":
            Temperature = Value;
            break;
        }
      }
      LastUpdate = DateTime.Now;
    }

    /// <summary>
    /// Writes four groups: per-layer winds, per-layer visibility with base and depth, per-layer
    /// cloud entries, then temperature/dew point and QNH. The wind and visibility groups pass
    /// heights through Utilities.FeetToMeters; cloud entries use the stored heights in hundreds.
    /// </summary>
    public string ToFSXMetar()
    {
      StringBuilder Metar = new StringBuilder("GLOB ");

      for (int i = 0; i < 3; i++)
      {
        // Layer 0's wind is tagged 'D' at its top; layers 1 and 2 are tagged 'A' at their bases.
        var Level = (i == 0) ? 'D' : 'A';
        var Height = (i == 0) ? Tops[i] : Bases[i];

        Height = (int)Utilities.FeetToMeters(Height);

        Metar.Append($"{WindDirections[i].ToString("D3")}{WindSpeeds[i].ToString()}KT");
        Metar.Append($"&{Level}{Height.ToString()}{TurbulenceFromIndex(TurbulenceIndices[i])}G ");
      }

      for (int i = 0; i < 3; i++)
      {
        // A zero base is written as -1 instead of a converted height.
        int bse = Bases[i] == 0 ? -1 : (int)Utilities.FeetToMeters(Bases[i]);
        int thk = (int)Utilities.FeetToMeters(Tops[i] - Bases[i]);
        Metar.Append($"{FSXVisibilityFromIndex(VisibilityIndices[i])}&B{bse}&D{thk} ");
      }

      for (int i = 0; i < 3; i++)
      {
        if (CloudCoverages[i] > 0)
        {
          int thicknessFt = Tops[i] - Bases[i];
          // Layers thinner than 6500 become ST entries every 10 hundreds; thicker ones become CU
          // entries every 70. Example: base 2000, top 5000 gives step 10. The loop writes 020 and
          // 030 while below 50-10=40, then the closing entry is 50+5-10=045.
          int step = thicknessFt < 6500 ? 10 : 70;
          string type = thicknessFt < 6500 ? "ST" : "CU";
          int intHeight;

          for (intHeight = Bases[i] / 100; intHeight < (Tops[i] / 100) - step; intHeight += step)
          {
            Metar.Append($"{CloudCoverages[i]}{type}{intHeight.ToString("D3")}");
            Metar.Append($"&{type}000F{TurbulenceFromIndex(TurbulenceIndices[i])}{PrecipitationIntensityFromIndex(PrecipitationIntensityIndices[i])}");
            Metar.Append($"{PrecipitationTypeFromIndex(PrecipitationTypeIndices[i])}0{IcingRateFromIndex(IcingRateIndices[i])} ");
          }

          // The closing entry is written for every clouded layer, even when the loop wrote none.
          Metar.Append($"{CloudCoverages[i]}{type}{((Tops[i] / 100) + 5 - step).ToString("D3")}");
          Metar.Append($"&{type}000F{TurbulenceFromIndex(TurbulenceIndices[i])}{PrecipitationIntensityFromIndex(PrecipitationIntensityIndices[i])}");
          Metar.Append($"{PrecipitationTypeFromIndex(PrecipitationTypeIndices[i])}0{IcingRateFromIndex(IcingRateIndices[i])} ");
        }
      }

      double TemperatureCelsius = Utilities.FahrenheitToCelsius(Temperature);
      // Dew point comes from temperature with a fixed 50 argument, not from the stored DewPoint;
      // the result is written back into DewPoint.
      double DewPointCelsius = Utilities.DewPointFromTemp(TemperatureCelsius, 50);
      DewPoint = (int)Math.Round(Utilities.CelsiusToFahrenheit(DewPointCelsius));

      // Both values are rounded Celsius padded to two digits, so -5 prints as "-05".
      Metar.Append($"{((int)Math.Round(TemperatureCelsius)).ToString("D2")}/{((int)Math.Round(DewPointCelsius)).ToString("D2")} ");
      Metar.Append($"A{QNH.ToString("D4")}");

      return Metar.ToString();
    }

    /// <summary>
    /// Uses BitConverter's machine byte order. The layout is a float layer-0 visibility,
    /// precipitation and intensity bytes, float temperature and dew point, and a 4-byte QNH. Then
    /// come six ushorts per layer: 18 + 36 = 54 bytes.
    /// </summary>
    public List<byte> ToXPlaneMessage()
    {
      byte Intensity;
      if (PrecipitationTypeIndices[0] == 0)
      {
        Intensity = 0;
      }
      else
      {
        // Intensity indices 0, 1 and 2 become 33, 67 and 100: (i+1)*100/3 + 0.5 is 33.83, 67.17 or
        // 100.5, truncated by the cast.
        Intensity = (byte)((((double)PrecipitationIntensityIndices[0] + 1) * 100 / 3) + 0.5);
      }
      // Only type 2 sets this byte; rain and no precipitation both send 0.
      byte Precipitation = (2 == PrecipitationTypeIndices[0]) ? (byte)1 : (byte)0;

      double TemperatureCelsius = Utilities.FahrenheitToCelsius(Temperature);
      double DewPointCelsius = Utilities.DewPointFromTemp(TemperatureCelsius, 50);
      DewPoint = (int)Math.Round(Utilities.CelsiusToFahrenheit(DewPointCelsius));

      List<byte> Message = new List<byte>();
      Message.AddRange(BitConverter.GetBytes(XPlaneVisibilityFromIndex(VisibilityIndices[0])));
      Message.Add(Precipitation);
      Message.Add(Intensity);
      Message.AddRange(BitConverter.GetBytes((float)TemperatureCelsius));
      Message.AddRange(BitConverter.GetBytes((float)DewPointCelsius));
      Message.AddRange(BitConverter.GetBytes(QNH));

      for (int i = 0; i < 3; i++)
      {
        // The ushort cast keeps the low 16 bits, so heights arrive intact only within 0..65535.
        Message.AddRange(BitConverter.GetBytes((ushort)Bases[i]));
        Message.AddRange(BitConverter.GetBytes((ushort)Tops[i]));
        Message.AddRange(BitConverter.GetBytes(XPlaneCoverageToIndex(CloudCoverages[i])));
        // The modulo sends a stored 360 as 0.
        Message.AddRange(BitConverter.GetBytes((ushort)(WindDirections[i] % 360)));
        Message.AddRange(BitConverter.GetBytes((ushort)WindSpeeds[i]));
        Message.AddRange(BitConverter.GetBytes((ushort)TurbulenceIndices[i]));
      }

      return Message;
    }

    /// <summary>
    /// Visibility is sent for all three layers, followed by the layer-0 icing index as a ushort.
    /// Then come the raw precipitation type, intensity, float temperature, a constant 0f float and
    /// QNH. The same per-layer block follows: 28 + 36 = 64 bytes.
    /// </summary>
    public List<byte> ToELITEMessage()
    {
      byte Intensity;
      if (PrecipitationTypeIndices[0] == 0)
      {
        Intensity = 0;
      }
      else
      {
        Intensity = (byte)((((double)PrecipitationIntensityIndices[0] + 1) * 100 / 3) + 0.5);
      }
      // Unlike the XPlane packet, the type index goes out unchanged (0, 1 or 2).
      byte Precipitation = (byte)PrecipitationTypeIndices[0];

      List<byte> Message = new List<byte>();
      for (int i = 0; i < 3; i++)
      {
        Message.AddRange(BitConverter.GetBytes(ELITEVisibilityFromIndex(VisibilityIndices[i])));
      }
      Message.AddRange(BitConverter.GetBytes((ushort)IcingRateIndices[0]));
      Message.Add(Precipitation);
      Message.Add(Intensity);
      Message.AddRange(BitConverter.GetBytes((float)Utilities.FahrenheitToCelsius(Temperature)));
      Message.AddRange(BitConverter.GetBytes(0f));
      Message.AddRange(BitConverter.GetBytes(QNH));

      for (int i = 0; i < 3; i++)
      {
        Message.AddRange(BitConverter.GetBytes((ushort)Bases[i]));
        Message.AddRange(BitConverter.GetBytes((ushort)Tops[i]));
        Message.AddRange(BitConverter.GetBytes(ELITECoverageToIndex(CloudCoverages[i])));
        Message.AddRange(BitConverter.GetBytes((ushort)(WindDirections[i] % 360)));
        Message.AddRange(BitConverter.GetBytes((ushort)WindSpeeds[i]));
        Message.AddRange(BitConverter.GetBytes((ushort)TurbulenceIndices[i]));
      }

      return Message;
    }

    /// <summary>
    /// Writes temperature, dew point and QNH as items, then one item of ten components per layer.
    /// DewPoint is whatever ToFSXMetar or ToXPlaneMessage last derived, or its initial value. The
    /// final Remove drops the trailing itemDelimiter; an empty delimiter makes it remove nothing.
    /// </summary>
    public string ToMessage(string itemDelimiter, string componentDelimiter)
    {
      StringBuilder Message = new StringBuilder();

      Message.Append($"{Temperature}{itemDelimiter}");
      Message.Append($"{DewPoint}{itemDelimiter}");
      Message.Append($"{QNH}{itemDelimiter}");
      for (int i = 0; i < 3; i++)
      {
        Message.Append($"{Bases[i]}{componentDelimiter}");
        Message.Append($"{Tops[i]}{componentDelimiter}");
        // Visibility is capped at 3, and coverage codes 0, 2, 5, 8 become 0, 1, 2, 3 (8/2=4 capped
        // to 3). That matches the 0..3 scale Update's "coverage" field takes.
        Message.Append($"{Math.Min(VisibilityIndices[i],3)}{componentDelimiter}");
        Message.Append($"{Math.Min(CloudCoverages[i]/2, 3)}{componentDelimiter}");
        Message.Append($"{WindSpeeds[i]}{componentDelimiter}");
        Message.Append($"{WindDirections[i]}{componentDelimiter}");
        Message.Append($"{TurbulenceIndices[i]}{componentDelimiter}");
        Message.Append($"{PrecipitationTypeIndices[i]}{componentDelimiter}");
        Message.Append($"{PrecipitationIntensityIndices[i]}{componentDelimiter}");
        Message.Append($"{IcingRateIndices[i]}{itemDelimiter}");
      }
      Message.Remove(Message.Length - itemDelimiter.Length, itemDelimiter.Length);

      return Message.ToString();
    }

    /// <summary>
    /// Uses layer-0 wind and visibility, the strongest precipitation over all layers and the cloud
    /// list. The time is LastUpdate in UTC as day, hour and minute.
    /// </summary>
    public string ToPlainMetar()
    {
      StringBuilder Message = new StringBuilder();
      Message.Append("METAR GLOB ");

      Message.Append(LastUpdate.ToUniversalTime().ToString("ddHHmm") + "Z ");
      Message.Append(WindDirections[0].ToString("D3") + WindSpeeds[0].ToString("D2") + "KT ");
      Message.Append(FSXVisibilityFromIndex(VisibilityIndices[0]) + " ");
      Message.Append(PlainPrecipitation());
      Message.Append(PlainClouds());

      return Message.ToString();
    }

    /// <summary>
    /// Negative or unknown indices fall back to the default, the clearest entry.
    /// </summary>
    private string FSXVisibilityFromIndex(int visibilityIndex)
    {
      switch (visibilityIndex)
      {
        case 4: return "0200M";
        case 3: return "1/2SM";
        case 2: return "1SM";
        case 1: return "5SM";
        default: return "50SM";
      }
    }

    /// <summary>
    /// Index 4 is not listed, so it falls to the default here.
    /// </summary>
    private float XPlaneVisibilityFromIndex(int visibilityIndex)
    {
      switch (visibilityIndex)
      {
        case 3: return 805f;
        case 2: return 1609f;
        case 1: return 8047f;
        default: return 160934f;
      }
    }

    /// <summary>
    /// Recognizes only codes 2, 5 and 8, which Update's coverage mapping produces; every other
    /// value sends 0.
    /// </summary>
    private UInt16 XPlaneCoverageToIndex(int coverage)
    {
      switch (coverage)
      {
        case 2: return 1; // Few
        case 5: return 3; // Broken
        case 8: return 4; // Overcast
        default: return 0; // Clear
      }
    }

    private float ELITEVisibilityFromIndex(int visibilityIndex)
    {
      switch(visibilityIndex)
      {
        case 3: return 805f;
        case 2: return 1609f;
        case 1: return 8047f;
        default: return 160934f;
      }
    }

    private UInt16 ELITECoverageToIndex(int coverage)
    {
      switch(coverage)
      {
        case 2: return 1;
        case 5: return 3;
        case 8: return 4;
        default: return 0;
      }
    }

    /// <summary>
    /// This and the three letter mappers below send unknown indices to their default letter.
    /// </summary>
    private char TurbulenceFromIndex(int turbulenceIndex)
    {
      switch (turbulenceIndex)
      {
        case 2: return 'S';
        case 1: return 'M';
        default: return 'N';
      }
    }

    private char PrecipitationTypeFromIndex(int precipitationTypeIndex)
    {
      switch (precipitationTypeIndex)
      {
        case 2: return 'S';
        case 1: return 'R';
        default: return 'N';
      }
    }

    private char PrecipitationIntensityFromIndex(int precipitationIntensityIndex)
    {
      switch (precipitationIntensityIndex)
      {
        case 2: return 'D';
        case 1: return 'M';
        default: return 'L';
      }
    }

    private char IcingRateFromIndex(int icingRateIndex)
    {
      switch(icingRateIndex)
      {
        case 2: return 'S';
        case 1: return 'L';
        default: return 'N';
      }
    }

    /// <summary>
    /// Clamps the changed layer into the family's range and gives it at least LayerThickness of
    /// depth. It then pushes lower layers down and upper layers up so no layer overlaps the next.
    /// For XPlane (ceiling 50000, increment 2000), layer 0's base stays within 0..44000 and its top
    /// at most 46000. Layer 2's base stays within 4000..48000.
    /// </summary>
    private void AdjustHeights(int changedIndex, bool isBase)
    {
      int Increment;
      int Ceiling;
      if (RunningSimulator == Simulators.XPlane)
      {
        Ceiling = 50000;
        Increment = 2000;
      }
      else if (RunningSimulator == Simulators.ELITE)
      {
        Ceiling = 40000;
        Increment = 500;
      }
      else
      {
        Ceiling = 100000;
        Increment = 1000;
      }
      // A storming layer 0 needs extra depth: intensity 1 gives 2000 + 13333 = 15333.
      int LayerThickness = Increment;
      if (IsStorming && (changedIndex == 0))
      {
        LayerThickness += (int)(20000 * (((double)PrecipitationIntensityIndices[changedIndex] + 1) / 3));
      }

      // When the base was edited the top yields, and when the top was edited the base yields, so
      // the edited value wins where the limits allow.
      if (isBase)
      {
        Bases[changedIndex] = Math.Max(Bases[changedIndex], Increment * changedIndex);
        Bases[changedIndex] = Math.Min(Bases[changedIndex], Ceiling - (Increment * (3 - changedIndex)));
        Tops[changedIndex] = Math.Max(Tops[changedIndex], Bases[changedIndex] + LayerThickness);
        Tops[changedIndex] = Math.Min(Tops[changedIndex], Ceiling - (Increment * (2 - changedIndex)));
      }
      else
      {
        Tops[changedIndex] = Math.Max(Tops[changedIndex], Increment * (changedIndex + 1));
        Tops[changedIndex] = Math.Min(Tops[changedIndex], Ceiling - (Increment * (2 - changedIndex)));
        Bases[changedIndex] = Math.Min(Bases[changedIndex], Tops[changedIndex] - LayerThickness);
        Bases[changedIndex] = Math.Max(Bases[changedIndex], Increment * changedIndex);
      }

      // For lower layers, each top is cut to the base above, then the base is lowered to stay one
      // increment under it.
      for (int i = changedIndex - 1; i >= 0; i--)
      {
        Tops[i] = Math.Min(Tops[i], Bases[i + 1]);
        Bases[i] = Math.Min(Bases[i], Tops[i] - Increment);
      }

      // For upper layers, each base is raised to the top below, then the top is kept one increment
      // above it.
      for (int i = changedIndex + 1; i < 3; i++)
      {
        Bases[i] = Math.Max(Bases[i], Tops[i - 1]);
        Tops[i] = Math.Max(Tops[i], Bases[i] + Increment);
      }

      // During a storm, layer 0's depth beyond 2000 limits the precipitation. Under 6666 the type
      // becomes 1 and IsStorming stays set. Under 13333 intensity becomes 0, and under 20000 it is
      // capped at 1.
      if (IsStorming)
      {
        int size = Tops[0] - Bases[0] - 2000;
        if (size < 6666)
        {
          PrecipitationTypeIndices[0] = 1;
        }
        else if (size < 13333)
        {
          PrecipitationIntensityIndices[0] = 0;
        }
        else if (size < 20000)
        {
          PrecipitationIntensityIndices[0] = Math.Min(PrecipitationIntensityIndices[0], 1);
        }
      }
    }

    /// <summary>
    /// Type and intensity are maxima taken separately over the layers, so they can come from
    /// different layers. Intensity 0 gives "-", 2 gives "+" and 1 gives no prefix. Type 1 is RA and
    /// any higher type is SN; with no precipitation the result is empty.
    /// </summary>
    private string PlainPrecipitation()
    {
      int type = 0;
      int intensity = 0;

      for (int i = 0; i < 3; i++)
      {
        type = Math.Max(type, PrecipitationTypeIndices[i]);
        intensity = Math.Max(intensity, PrecipitationIntensityIndices[i]);
      }

      if (type == 0) return string.Empty;

      StringBuilder precip = new StringBuilder();
      if (intensity == 0)
      {
        precip.Append("-");
      }
      else if (2 == intensity)
      {
        precip.Append("+");
      }
      if (1 == type)
      {
        precip.Append("RA ");
      }
      else
      {
        precip.Append("SN ");
      }

      return precip.ToString();
    }

    /// <summary>
    /// Returns "SKC " when every coverage is zero. Otherwise it lists layers with code 5, 8 or 2 by
    /// base in hundreds, so broken at 8000 gives "BKN080 ". Other nonzero codes are skipped, which
    /// can leave the result empty.
    /// </summary>
    private string PlainClouds()
    {
      bool Sky_Clear = true;
      for(int i = 0; i < 3; i++)
      {
        Sky_Clear = Sky_Clear && (0 == CloudCoverages[i]);
      }
      if (Sky_Clear) { return "SKC "; }

      StringBuilder Clouds = new StringBuilder();
      for (int i = 0; i < 3; i++)
      {
        switch(CloudCoverages[i])
        {
          case 5: Clouds.Append("BKN" + (Bases[i] / 100).ToString("D3") + " "); continue;
          case 8: Clouds.Append("OVC" + (Bases[i] / 100).ToString("D3") + " "); continue;
          case 2: Clouds.Append("FEW" + (Bases[i] / 100).ToString("D3") + " "); continue;
        }
      }

      return Clouds.ToString();
    }
  }
}
