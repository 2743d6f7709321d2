// EdgeAA: the FXAA-style anti-aliasing stage, a Direct2D pixel shader for Win2D's
// PixelShaderEffect (ShaderFilter loads it as EdgeAA.bin). Where the luma contrast in the 3x3
// neighbourhood exceeds edgeThreshold, the pixel is blended by strength with its two neighbours
// along the edge; elsewhere it is left as is. Alpha passes through.

Texture2D InputTexture : register(t0);
SamplerState InputSampler : register(s0);

cbuffer constants : register(b0)
{
    float edgeThreshold;  // luma contrast that marks an edge
    float strength;       // how far an edge pixel is blended
};

float Luma(float3 colour)
{
    return dot(colour, float3(0.2126, 0.7152, 0.0722));
}

float3 SampleAt(float4 uv0, float x, float y)
{
    return InputTexture.Sample(InputSampler, uv0.xy + float2(x, y) * uv0.zw).rgb;
}

// uv0.xy is this pixel in the input, uv0.zw the size of one pixel (Offset mapping).
float4 main(float4 pos : SV_POSITION, float4 posScene : SCENE_POSITION, float4 uv0 : TEXCOORD0) : SV_Target
{
    float4 centre = InputTexture.Sample(InputSampler, uv0.xy);
    float3 n = SampleAt(uv0, 0, -1), s = SampleAt(uv0, 0, 1);
    float3 w = SampleAt(uv0, -1, 0), e = SampleAt(uv0, 1, 0);
    float lc = Luma(centre.rgb), ln = Luma(n), ls = Luma(s), lw = Luma(w), le = Luma(e);
    float lnw = Luma(SampleAt(uv0, -1, -1)), lne = Luma(SampleAt(uv0, 1, -1));
    float lsw = Luma(SampleAt(uv0, -1, 1)), lse = Luma(SampleAt(uv0, 1, 1));

    float lumaMin = min(min(min(lc, ln), min(ls, lw)), min(min(le, lnw), min(min(lne, lsw), lse)));
    float lumaMax = max(max(max(lc, ln), max(ls, lw)), max(max(le, lnw), max(max(lne, lsw), lse)));

    // Luma changing more from top to bottom than from left to right marks a horizontal edge.
    float acrossRows = 2.0 * abs(ln + ls - 2.0 * lc) + abs(lnw + lsw - 2.0 * lw) + abs(lne + lse - 2.0 * le);
    float acrossColumns = 2.0 * abs(lw + le - 2.0 * lc) + abs(lnw + lne - 2.0 * ln) + abs(lsw + lse - 2.0 * ls);
    float3 alongEdge = acrossRows >= acrossColumns ? (w + e) * 0.5 : (n + s) * 0.5;

    float amount = lumaMax - lumaMin > edgeThreshold ? strength : 0.0;
    return float4(lerp(centre.rgb, (centre.rgb + alongEdge) * 0.5, amount), centre.a);
}
