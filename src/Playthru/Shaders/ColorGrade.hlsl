// ColorGrade: the colour grading stage, a Direct2D pixel shader for Win2D's PixelShaderEffect
// (ShaderFilter loads it as ColorGrade.bin), with the values ShaderFilters.ColorGradeValues
// writes. shadows, midtones and highlights (-1..1) each brighten or darken their own tonal
// range, weighted by the pixel's luma; colorScale multiplies red, green and blue; saturation.x
// scales the colour around its luma. At 0, (1,1,1) and 1 the picture is unchanged. Alpha passes
// through.

Texture2D InputTexture : register(t0);
SamplerState InputSampler : register(s0);

cbuffer constants : register(b0)
{
    float shadows;
    float midtones;
    float highlights;
    float3 colorScale;
    float3 saturation;  // x is the saturation; y and z are unused
};

float Luma(float3 colour)
{
    return dot(colour, float3(0.2126, 0.7152, 0.0722));
}

// uv0.xy is this pixel in the input (Offset mapping); only the pixel itself is read.
float4 main(float4 pos : SV_POSITION, float4 posScene : SCENE_POSITION, float4 uv0 : TEXCOORD0) : SV_Target
{
    float4 colour = InputTexture.Sample(InputSampler, uv0.xy);
    float3 rgb = colour.rgb;

    // The three ranges' weights add up to one: shadows fade out by mid grey, highlights fade in
    // from it, and the midtones take the rest.
    float luma = Luma(rgb);
    float shadowWeight = 1.0 - smoothstep(0.0, 0.5, luma);
    float highlightWeight = smoothstep(0.5, 1.0, luma);
    float midtoneWeight = 1.0 - shadowWeight - highlightWeight;
    rgb += 0.25 * (shadows * shadowWeight + midtones * midtoneWeight + highlights * highlightWeight);

    rgb *= colorScale;
    float graded = Luma(rgb);
    rgb = graded + (rgb - graded) * saturation.x;
    return float4(saturate(rgb), colour.a);
}
