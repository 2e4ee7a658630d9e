// The wind shader of WindEffect: shifts each texel's texture coordinate sideways by
// amplitude x map x a wave that runs down the sprite with time.
//   s0  the sprite (WPF's implicit input)
//   s1  the map: its red channel is how free each part is, 0 where held, 1 where it flutters
//   c0.x  Seconds
//   c1.x  Frequency, radians per screen pixel down the sprite
//   c2.x  Amplitude, a share of the sprite's width
//   c3.x  Gust, radians per second
//   c4.x  Harmonic, the second wave's frequency relative to the first
//   c5    filled by WPF (DdxUvDdyUvRegisterIndex): ddx(u), ddx(v), ddy(u), ddy(v)
// ps_2_0 sincos does not come out of psasm right, so the sine is a polynomial: the phase in turns is
// brought into [-0.5, 0.5) with frc, then s = 8u - 16u|u| and s + 0.225 (s|s| - s).
ps_2_0
def c6, 0.159154937, 0.5, 0.4, 0.225    // 1 / (2 pi), a half, the second wave's size, the refinement
def c7, 8, -16, 0, 0                    // the parabola's two factors
dcl t0.xy
dcl_2d s0
dcl_2d s1
texld r0, t0, s1                        // r0.x: how free this texel is
rcp r1.x, c5.w                          // screen pixels per unit of v
mul r1.x, r1.x, t0.y                    // screen pixels down the sprite
mul r1.x, r1.x, c1.x                    // times the frequency
mad r1.x, -c3.x, c0.x, r1.x             // less gust x seconds, so the wave runs down the sprite
mul r1.x, r1.x, c6.x                    // in turns
mul r1.y, r1.x, c4.x                    // the second wave, harmonic times as dense and as quick
add r1.xy, r1, c6.y
frc r1.xy, r1
add r1.xy, r1, -c6.y                    // u in [-0.5, 0.5) for both waves
abs r2.xy, r1
mul r2.xy, r2, r1                       // u|u|
mul r2.xy, r2, c7.y                     // -16 u|u|
mad r1.xy, r1, c7.x, r2                 // s = 8u - 16u|u|, the parabola
abs r2.xy, r1
mad r2.xy, r2, r1, -r1                  // s|s| - s
mad r1.xy, r2, c6.w, r1                 // the refined sine of each wave
mad r1.x, r1.y, c6.z, r1.x              // the first wave plus the smaller second
mul r1.x, r1.x, c2.x                    // times the amplitude
mul r1.x, r1.x, r0.x                    // times the map
add r2.x, t0.x, r1.x                    // shifted sideways
mov r2.y, t0.y
texld r0, r2, s0
mov oC0, r0
