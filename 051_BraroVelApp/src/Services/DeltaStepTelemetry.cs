/*
 * Defines the JSON shape of one telemetry row per iteration. JsonProperty attributes fix the short
 * key names, so renaming a C# property leaves the serialized keys unchanged.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace BraroVel.App.Services
{
    /// <summary>One iteration's telemetry row.</summary>
    public class DeltaStepTelemetry
    {
        [JsonProperty("step")]    public int Step { get; set; }
        [JsonProperty("conc")]    public double Conc { get; set; }
        [JsonProperty("steel")]   public double Steel { get; set; }
        [JsonProperty("fndCostM")]public double FndCostM { get; set; }
        [JsonProperty("pmm")]     public double Pmm { get; set; }
        [JsonProperty("drift")]   public double Drift { get; set; }
        [JsonProperty("scwb")]    public double Scwb { get; set; }
        [JsonProperty("js")]      public double Js { get; set; }
        [JsonProperty("rho")]     public double Rho { get; set; }
        [JsonProperty("tir")]     public double Tir { get; set; }
        [JsonProperty("t1")]      public double T1 { get; set; }
        /// <summary>
        /// Step and Fails are the only integer fields. The others are doubles and accept integer
        /// JSON values, while a fractional value for these two fails to deserialize.
        /// </summary>
        [JsonProperty("fails")]   public int Fails { get; set; }
        /// <summary>elements changed this step</summary>
        [JsonProperty("changed")] public List<string> Changed { get; set; }
        /// <summary>labeled demand-capacity ratios</summary>
        [JsonProperty("dcr")]     public Dictionary<string, double> Dcr { get; set; }
    }
}
