using System;
using System.Windows;
using System.Windows.Media.Effects;

namespace MineRex.Controls
{
  /// <summary>Shows an element in shades of gray: DesaturationFactor 1 is all gray, 0 the element's own colours.</summary>
  public class GrayscaleEffect : ShaderEffect
  {
    // GrayscaleEffect.ps is ps_2_0 bytecode assembled by hand from:
    //   def c1, 0.299, 0.587, 0.114, 0 / dcl t0.xy / dcl_2d s0 / texld r0, t0, s0 / dp3 r1.x, r0, c1
    //   lrp r2.xyz, c0.x, r1.x, r0 / mov r2.w, r0.w / mov oC0, r2       (c0.x = DesaturationFactor)
    private static readonly PixelShader m_Shader = new PixelShader
    {
      UriSource = new Uri("pack://application:,,,/MineRex;component/Controls/GrayscaleEffect.ps")
    };

    /// <summary>
    /// Sampler register 0 is the shader's s0.
    /// </summary>
    public static readonly DependencyProperty InputProperty =
      ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(GrayscaleEffect), 0);

    /// <summary>
    /// Constant register 0 is the shader's c0.x. The default of 0 leaves the colours unchanged.
    /// </summary>
    public static readonly DependencyProperty DesaturationFactorProperty =
      DependencyProperty.Register("DesaturationFactor", typeof(double), typeof(GrayscaleEffect),
        new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));

    public GrayscaleEffect()
    {
      // UpdateShaderValue sends the current values to the shader. Without it, the sampler and c0
      // stay unset until a property changes.
      PixelShader = m_Shader;
      UpdateShaderValue(InputProperty);
      UpdateShaderValue(DesaturationFactorProperty);
    }

    public double DesaturationFactor
    {
      get { return (double)GetValue(DesaturationFactorProperty); }
      set { SetValue(DesaturationFactorProperty, value); }
    }
  }
}
