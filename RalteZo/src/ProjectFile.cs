using static RalteZo.RalteZo;

namespace RalteZo
{
    /// <summary>
    /// The song analysis that a project file carries and that a load gives back.
    /// </summary>
    public sealed class AudioAnalysisResult
    {
        public double DurationSeconds { get; set; }

        /// <summary>Tempo in beats per minute.</summary>
        public double TempoBpm { get; set; }

        public List<double> BeatTimesSeconds { get; set; } = new();
    }

    /// <summary>An effect fired at one moment of the song.</summary>
    public sealed class EffectMarkerData
    {
        public double TimeSeconds { get; set; }
        public effect_type EffectId { get; set; }
    }

    /// <summary>A stretch of the song given to one video category.</summary>
    public sealed class VibeMarkerData
    {
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
        public Video_Category_Enum Category { get; set; }
    }

    /// <summary>A stretch of the song at one energy level.</summary>
    public sealed class EnergyMarkerData
    {
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
        public EnergyEnum Energy { get; set; }
    }

    /// <summary>A sound effect placed at one moment of the song.</summary>
    public sealed class SoundFXMarkerData
    {
        public double TimeSeconds { get; set; }
        public SoundFXEnum SoundFX { get; set; }
    }

    /// <summary>A stretch of the song under one filter.</summary>
    public sealed class FilterMarkerData
    {
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
        public FiltersEnum Filter { get; set; }
    }
}
