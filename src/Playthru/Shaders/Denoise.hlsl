// Denoise: the noise reduction stage, a Direct2D pixel shader for Win2D's PixelShaderEffect
// (ShaderFilter loads it as Denoise.bin). Edge-preserving smoothing over the 3x3 neighbourhood:
// a neighbour counts less the more its colour differs from the centre's, on the scale of sigma,
// and the smoothed colour is mixed with the original by strength. Alpha passes through.

Texture2D InputTexture : register(t0);
SamplerState InputSampler : register(s0);

cbuffer constants : register(b0)
{
    float sigma;     // colour difference scale, 0.0025..0.05
    float strength;  // mix of the smoothed colour, 0.35..1
};

// uv0.xy is this pixel in the input, uv0.zw the size of one pixel (Offset mapping).
float4 main(float4 pos : SV_POSITION, float4 posScene : SCENE_POSITION, float4 uv0 : TEXCOORD0) : SV_Target
{
    float4 centre = InputTexture.Sample(InputSampler, uv0.xy);
    float falloff = 1.0 / (2.0 * sigma * sigma);
    float3 sum = centre.rgb;
    float total = 1.0;
    [unroll] for (int y = -1; y <= 1; y++)
    {
        [unroll] for (int x = -1; x <= 1; x++)
        {
            if (x == 0 && y == 0) continue;
            float3 neighbour = InputTexture.Sample(InputSampler, uv0.xy + float2(x, y) * uv0.zw).rgb;
            float3 difference = neighbour - centre.rgb;
            float weight = exp(-dot(difference, difference) * falloff);
            sum += neighbour * weight;
            total += weight;
        }
    }
    return float4(lerp(centre.rgb, sum / total, strength), centre.a);
}
