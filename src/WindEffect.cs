using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace PririRex {
  // Sways a sprite in the wind. The shader (ui/wind.asm, assembled into ui/wind.ps) shifts each texel
  //   sideways by amplitude x map x a wave that runs down the sprite; the map says how free each part is.
  internal class WindEffect : ShaderEffect {
    static readonly PixelShader shader = Load();

    static PixelShader Load() {
      var ps = new PixelShader();
      ps.SetStreamSource(typeof(WindEffect).Assembly.GetManifestResourceStream("ui.wind.ps"));
      ps.Freeze();
      return ps;
    }

    // s0 is the sprite itself, s1 the map; c0 to c4 are read by wind.asm, and c5 is WPF's own.
    public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(WindEffect), 0);
    public static readonly DependencyProperty MapProperty = RegisterPixelShaderSamplerProperty("Map", typeof(WindEffect), 1);
    public static readonly DependencyProperty SecondsProperty = Constant("Seconds", 0);
    public static readonly DependencyProperty FrequencyProperty = Constant("Frequency", 1);
    public static readonly DependencyProperty AmplitudeProperty = Constant("Amplitude", 2);
    public static readonly DependencyProperty GustProperty = Constant("Gust", 3);
    public static readonly DependencyProperty HarmonicProperty = Constant("Harmonic", 4);

    static DependencyProperty Constant(string name, int register) {
      return DependencyProperty.Register(name, typeof(double), typeof(WindEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(register)));
    }

    /// <summary>
    /// frequency is in radians per screen pixel down the sprite, amplitude a share of its width, gust
    /// in radians per second, and harmonic the second wave's frequency relative to the first.
    /// </summary>
    public WindEffect(BitmapSource map, double frequency, double amplitude, double gust, double harmonic) {
      PixelShader = shader;
      // c5 gets the texture coordinate's change per screen pixel, which turns v into pixels.
      DdxUvDdyUvRegisterIndex = 5;
      Map = new ImageBrush(map);
      Frequency = frequency;
      Amplitude = amplitude;
      Gust = gust;
      Harmonic = harmonic;
      // The setters above reach the shader through their callbacks; these two keep their defaults.
      UpdateShaderValue(InputProperty);
      UpdateShaderValue(SecondsProperty);
    }

    public Brush Map {
      get => (Brush) GetValue(MapProperty);
      set => SetValue(MapProperty, value);
    }

    public double Seconds {
      get => (double) GetValue(SecondsProperty);
      set => SetValue(SecondsProperty, value);
    }

    public double Frequency {
      get => (double) GetValue(FrequencyProperty);
      set => SetValue(FrequencyProperty, value);
    }

    public double Amplitude {
      get => (double) GetValue(AmplitudeProperty);
      set => SetValue(AmplitudeProperty, value);
    }

    public double Gust {
      get => (double) GetValue(GustProperty);
      set => SetValue(GustProperty, value);
    }

    public double Harmonic {
      get => (double) GetValue(HarmonicProperty);
      set => SetValue(HarmonicProperty, value);
    }
  }
}
