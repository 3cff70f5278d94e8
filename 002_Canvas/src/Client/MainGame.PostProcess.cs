/*
 * Renders the post-processing layer: an optional color grade, bloom and a blurred copy of the
 * scene for UI panels, plus a pulsing marker effect drawn over screen positions. BeginEffectPass
 * decides per frame whether any effect is needed and, if so, redirects drawing into PostTargetA;
 * EndEffectPass then builds bloom and blur targets from that scene and composites it to the back
 * buffer through the shader, or through flat color overlays when no shader was loaded.
 * ApplyGradeParameters eases grade and mode settings into fields that SetShaderParameters and
 * DrawColorOverlay read. Any exception in the pass sets flags that turn the effects off for the
 * rest of the run.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using b;
namespace Client
{
	public partial class MainGame : Game
	{
		/// <summary>
		/// Draws three layers per region, each scaled by the region's alpha: a static glow 80
		/// pixels wide, an expanding ring on a 1.9 s cycle and two bubbles on a 1.5 s cycle.
		/// Returns early when there are no regions, so the textures are only fetched when something
		/// will be drawn.
		/// </summary>
		private void DrawSparkles2()
		{
			if (this.screenRegions.Count == 0)
			{
				return;
			}
			Texture2D glowTexture = this.GetGlowTexture();
			Texture2D ringTexture = this.GetRingTexture();
			Texture2D bubbleTexture = this.GetBubbleTexture();
			Vector2 glowOrigin = new Vector2((float)glowTexture.Width / 2f, (float)glowTexture.Height / 2f);
			Vector2 ringOrigin = new Vector2((float)ringTexture.Width / 2f, (float)ringTexture.Height / 2f);
			Vector2 bubbleOrigin = new Vector2((float)bubbleTexture.Width / 2f, (float)bubbleTexture.Height / 2f);
			float glowScale = 80f / (float)glowTexture.Width;
			// Both phases run from 0 up to just below 1 and wrap; at elapsedSeconds 2.85 the ring
			// phase is 0.5.
			float ringPhase = this.elapsedSeconds % 1.9f / 1.9f;
			float bubblePhase = this.elapsedSeconds % 1.5f / 1.5f;
			foreach (ValueTuple<float, float, float> region in this.screenRegions)
			{
				float x = region.Item1;
				float y = region.Item2;
				float alpha = region.Item3;
				Vector2 position = new Vector2(x, y);
				this.spriteBatch.Draw(glowTexture, position, null, Color.White * (alpha * 0.45f), 0f, glowOrigin, glowScale, SpriteEffects.None, 0f);
				// The ring grows from 44 to 152 pixels across one cycle while its alpha falls with
				// the square of the remaining phase; at phase 0.5 it is 98 pixels wide at a
				// quarter of 0.55 times the region alpha.
				float ringScale = 80f * (0.55f + 1.3499999f * ringPhase) / (float)ringTexture.Width;
				float ringAlpha = alpha * 0.55f * (1f - ringPhase) * (1f - ringPhase);
				this.spriteBatch.Draw(ringTexture, position, null, Color.White * ringAlpha, 0f, ringOrigin, ringScale, SpriteEffects.None, 0f);
				for (int j = 0; j < 2; j++)
				{
					// The two bubbles are half a cycle apart; each moves 16 pixels along +Y,
					// fading in over the first 15% of its cycle and then fading linearly to zero,
					// so at t 0.575 the fade is 0.5.
					float t = (bubblePhase + (float)j * 0.5f) % 1f;
					float bubbleY = y + 2f + 16f * t;
					float fade = (t < 0.15f) ? (t / 0.15f) : (1f - (t - 0.15f) / 0.85f);
					this.spriteBatch.Draw(bubbleTexture, new Vector2(x, bubbleY), null, Color.White * (alpha * 0.9f * fade), 0f, bubbleOrigin, 26f / (float)bubbleTexture.Width, SpriteEffects.None, 0f);
				}
			}
		}

		private static bool IsTargetItem(AssetHost.WorldObject item)
		{
			return item.ezc == "r" && (item.eyv == 47U || item.eyv == 169U);
		}

		/// <summary>
		/// Returns a brightness multiplier: 1 when no matching item is found and down to 0.45 when
		/// one is, easing between them.
		/// </summary>
		private float GetDimFactor()
		{
			bool found = false;
			foreach (AssetHost.WorldObject item in this.assetHost.a())
			{
				// A match needs the item test to pass and the lookup to return more than one
				// element; a null result counts as zero.
				if (MainGame.IsTargetItem(item) && (item.eyu.A().A(item.eyv, item.eyw)?.Length ?? 0) > 1)
				{
					found = true;
					break;
				}
			}
			long tickCount = Environment.TickCount64;
			float target = found ? 1f : 0f;
			// A map change snaps straight to the target, so entering a new map never shows a fade
			// left over from the old one.
			if (this.dimMapName != this.currentMapName)
			{
				this.dimMapName = this.currentMapName;
				this.dimLevel = target;
			}
			else
			{
				// Each unit of dimLevel takes 0.6 s to cover; the elapsed time is capped at 0.1 s,
				// so after a long stall one call moves at most one sixth of the range.
				float step = Math.Min(0.1f, (float)(tickCount - this.dimLastTick) / 1000f) / 0.6f;
				this.dimLevel = ((target > this.dimLevel) ? Math.Min(target, this.dimLevel + step) : Math.Max(target, this.dimLevel - step));
			}
			this.dimLastTick = tickCount;
			return 1f - 0.55f * this.dimLevel;
		}

		/// <summary>
		/// Sets the grade immediately, without the easing ApplyGradeParameters uses; an index of 0
		/// or one past the preset table means no grade and a blend of 0, and gradePercent 100 gives
		/// a blend of 1.
		/// </summary>
		private void UpdateActiveGrade()
		{
			this.activeGrade = ((this.gradeIndex > 0 && this.gradeIndex < this.filterPresets.Length) ? this.gradeIndex : 0);
			this.gradeBlend = ((this.activeGrade > 0) ? ((float)this.gradePercent / 100f) : 0f);
		}

		/// <summary>
		/// Runs once per frame while effects are on and writes the fields that SetShaderParameters,
		/// NeedsPostProcess and DrawColorOverlay read later in the same frame.
		/// </summary>
		private void ApplyGradeParameters(float deltaSeconds)
		{
			float saturation = 1f;
			float red = 1f;
			float green = 1f;
			float blue = 1f;
			float bloom = 0f;
			float ripple = 0f;
			bool active = true;
			float time = this.ElapsedSeconds();
			switch (this.displayMode)
			{
				case 4:
					saturation = 1.08f;
					red = 1.04f;
					green = 1.01f;
					blue = 0.97f;
					bloom = 0.14f;
					break;
				case 14:
					bloom = 0.45f;
					break;
				case 13:
					bloom = 0.75f;
					break;
				case 27:
					bloom = 0.55f;
					break;
				case 28:
					bloom = 0.5f;
					break;
				case 29:
					bloom = 0.5f;
					ripple = 6f + this.flashAlpha * 10f;
					break;
				default:
					active = false;
					break;
			}
			// effectStrength scales how far each mode value sits from neutral, so at 50 a
			// saturation of 1.08 becomes 1.04 and a bloom of 0.45 becomes 0.225; flashIntensity
			// below is added after this scaling and is not reduced.
			float strength = (float)Math.Clamp(this.effectStrength, 0, 100) / 100f;
			saturation = 1f + (saturation - 1f) * strength;
			red = 1f + (red - 1f) * strength;
			green = 1f + (green - 1f) * strength;
			blue = 1f + (blue - 1f) * strength;
			bloom *= strength;
			ripple *= strength;
			if (this.flashIntensity > 0f)
			{
				bloom += this.flashIntensity;
				active = true;
			}
			int targetGrade = (this.gradeIndex > 0 && this.gradeIndex < this.filterPresets.Length) ? this.gradeIndex : 0;
			// When the selected preset changes, the old preset first fades out at rate 6.3 per
			// second; only once its blend drops below 0.002 does the new one become active and
			// fade in at rate 3.7. At 60 frames per second the fade-out removes about 10% of the
			// remaining blend each frame.
			if (targetGrade != this.activeGrade && this.gradeBlend > 0.002f)
			{
				this.gradeBlend += (0f - this.gradeBlend) * (1f - MathF.Exp(-deltaSeconds * 6.3f));
			}
			else
			{
				this.activeGrade = targetGrade;
				float targetBlend = (this.activeGrade > 0) ? ((float)this.gradePercent / 100f) : 0f;
				this.gradeBlend += (targetBlend - this.gradeBlend) * (1f - MathF.Exp(-deltaSeconds * 3.7f));
			}
			// Snaps the small exponential tail to zero so the grade can switch and the pass can
			// turn off instead of lingering.
			if (this.gradeBlend < 0.002f)
			{
				this.gradeBlend = 0f;
			}
			if (this.gradeBlend > 0f && this.activeGrade > 0)
			{
				MainGame.ColorGrade grade = this.filterPresets[this.activeGrade];
				float blend = this.gradeBlend;
				// The preset's Left, Top, Right, Bottom and Scale act as saturation, red, green,
				// blue and bloom here, each blended from neutral by gradeBlend and multiplied on
				// top of the mode values.
				saturation *= 1f + (grade.Left - 1f) * blend;
				red *= 1f + (grade.Top - 1f) * blend;
				green *= 1f + (grade.Right - 1f) * blend;
				blue *= 1f + (grade.Bottom - 1f) * blend;
				bloom += grade.Scale * blend;
				active = true;
			}
			float hue = 0f;
			if (this.displayMode == 27)
			{
				// Mode 27 rotates hue at 25 degrees per second, wrapping at 360.
				hue = time * 25f % 360f;
			}
			float exposure = 0f;
			if (this.displayMode == 7 || this.displayMode == 29)
			{
				if (this.flashAlpha > 0.01f)
				{
					exposure = this.flashAlpha * 1.6f;
				}
			}
			exposure += this.glowIntensity;
			// Posterizing to 6 levels switches on only once preset 13 is more than half blended
			// in, so it steps on or off and does not fade.
			int posterize = (this.activeGrade == 13 && this.gradeBlend > 0.5f) ? 6 : 0;
			this.gradeSaturation = saturation;
			this.tintRed = red;
			this.tintGreen = green;
			this.tintBlue = blue;
			this.bloomAmount = Math.Clamp(bloom, 0f, 1.5f);
			this.rippleAmount = ripple;
			// noiseTime advances 36 units per second whatever the frame rate; SetShaderParameters
			// divides it by 166 to scroll the noise.
			this.noiseTime += 0.6f * deltaSeconds * 60f;
			this.hueAngle = hue;
			this.exposure = Math.Clamp(exposure, 0f, 2f);
			this.posterizeLevels = posterize;
			// The shader pass stays on while any mode, flash, grade, hue, exposure or posterize
			// value is set, even when the values are close to neutral.
			this.gradeActive = (active || hue > 0f || exposure > 0f || posterize > 0);
		}

		/// <summary>
		/// Returns true only when the scene is now being drawn into PostTargetA; the caller must
		/// then finish with EndEffectPass or RestoreRenderTarget so the back buffer is bound again.
		/// Panel blur alone is enough to start the pass, without the shader.
		/// </summary>
		private bool BeginEffectPass(Viewport viewport, float deltaSeconds)
		{
			this.effectPassActive = false;
			this.shaderPassActive = false;
			this.PathPoints.Clear();
			if (this.effectsDisabled)
			{
				return false;
			}
			if (this.fxEnabled)
			{
				this.ApplyGradeParameters(deltaSeconds);
				this.shaderPassActive = this.gradeActive;
			}
			bool blur = this.ShouldApplyBlur();
			if (!this.shaderPassActive && !blur)
			{
				return false;
			}
			// A viewport with zero width or height cannot back a render target, so the frame draws
			// directly.
			if (viewport.Width < 1 || viewport.Height < 1)
			{
				return false;
			}
			try
			{
				if (this.shaderPassActive)
				{
					this.LoadShader();
				}
				this.CreateRenderTargets(viewport.Width, viewport.Height);
				base.GraphicsDevice.SetRenderTarget(this.PostTargetA);
				base.GraphicsDevice.Clear(this.panelColor);
				this.effectPassActive = true;
				return true;
			}
			catch (Exception ex)
			{
				// A failure turns every later call into an immediate false through
				// effectsDisabled, and unbinding the target lets this frame draw straight to the
				// back buffer.
				this.DisableEffects("FxBegin", ex);
				try
				{
					base.GraphicsDevice.SetRenderTarget(null);
				}
				catch
				{
				}
				return false;
			}
		}

		/// <summary>
		/// Sparkles are drawn first, whether or not a pass is active, so they reach whichever
		/// target is bound: the offscreen scene during a pass, the back buffer otherwise.
		/// </summary>
		private void EndEffectPass(Viewport viewport, Matrix transform, bool restoreViewport)
		{
			this.DrawSparkles(viewport, transform);
			if (!this.effectPassActive)
			{
				return;
			}
			this.effectPassActive = false;
			RenderTarget2D sceneTarget = this.PostTargetA;
			bool shaderPass = this.shaderPassActive;
			// Bloom needs the shader pass, a visible amount and both downscaled targets.
			bool bloomPass = shaderPass && this.bloomAmount > 0.01f && this.PostTargetB != null && this.PostTargetC != null;
			try
			{
				bool useGrade = shaderPass && this.Effect != null && this.TechniqueBlur != null && this.NeedsPostProcess();
				if (shaderPass && this.Effect != null)
				{
					this.SetShaderParameters(viewport);
				}
				if (bloomPass)
				{
					// Bloom takes two steps: the bright-pass technique writes the scene into the
					// quarter-size target, then a plain copy shrinks it into the eighth-size
					// target for the halo. Without the bloom technique the first step is a plain
					// copy.
					base.GraphicsDevice.SetRenderTarget(PostTargetB);
					base.GraphicsDevice.Clear(Color.Black);
					if (Effect != null && TechniqueBloom != null)
					{
						Effect.CurrentTechnique = TechniqueBloom;
						ParamBloomThreshold?.SetValue(0.82f);
						ParamBloomGain?.SetValue(1.2f + bloomAmount * 1.2f);
						spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearClamp, null, null, Effect);
					}
					else
					{
						spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearClamp, null, null, null);
					}
					spriteBatch.Draw((Texture2D)sceneTarget, ((Texture2D)PostTargetB).Bounds, Color.White);
					spriteBatch.End();
					base.GraphicsDevice.SetRenderTarget(PostTargetC);
					base.GraphicsDevice.Clear(Color.Black);
					spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearClamp, null, null, null);
					spriteBatch.Draw((Texture2D)PostTargetB, ((Texture2D)PostTargetC).Bounds, Color.White);
					spriteBatch.End();
				}
				// Panel blur reads the finished scene before it is drawn to the screen, so the
				// blurred copy matches this frame.
				ApplyPanelBlur(sceneTarget, viewport);
				base.GraphicsDevice.SetRenderTarget(null);
				if (useGrade)
				{
					Effect.CurrentTechnique = TechniqueBlur;
					spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, null, null, Effect);
				}
				else
				{
					spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, null, null, null);
				}
				spriteBatch.Draw((Texture2D)sceneTarget, Vector2.Zero, Color.White);
				spriteBatch.End();
				// Without a shader the grade is approximated by full-screen overlays drawn over
				// the plain scene.
				if (shaderPass && this.Effect == null)
				{
					this.DrawColorOverlay(viewport);
				}
				if (bloomPass)
				{
					Rectangle bounds = new Rectangle(0, 0, viewport.Width, viewport.Height);
					// Without the shader the quarter target holds an unthresholded copy of the
					// scene, so it is added at 30% strength. With the shader and a bloomAmount of
					// 0.5, each of the four halo copies adds at 0.14 and the core at 0.4.
					float weight = (Effect != null) ? 1f : 0.3f;
					float haloAlpha = (0.1f + 0.08f * bloomAmount) * weight;
					float coreAlpha = 0.4f * weight;
					// The four halo copies are shifted 4 pixels left, right, up and down to widen
					// the glow around bright areas.
					int offset = 4;
					spriteBatch.Begin(SpriteSortMode.Deferred, additiveBlend, SamplerState.LinearClamp, null, null, null);
					spriteBatch.Draw((Texture2D)PostTargetC, new Rectangle(bounds.X - offset, bounds.Y, bounds.Width, bounds.Height), Color.White * haloAlpha);
					spriteBatch.Draw((Texture2D)PostTargetC, new Rectangle(bounds.X + offset, bounds.Y, bounds.Width, bounds.Height), Color.White * haloAlpha);
					spriteBatch.Draw((Texture2D)PostTargetC, new Rectangle(bounds.X, bounds.Y - offset, bounds.Width, bounds.Height), Color.White * haloAlpha);
					spriteBatch.Draw((Texture2D)PostTargetC, new Rectangle(bounds.X, bounds.Y + offset, bounds.Width, bounds.Height), Color.White * haloAlpha);
					spriteBatch.Draw((Texture2D)PostTargetB, bounds, Color.White * coreAlpha);
					spriteBatch.End();
				}
			}
			catch (Exception ex)
			{
				try
				{
					// On failure the ungraded scene is still drawn to the back buffer so the frame
					// is not left blank, and then the effects are turned off.
					base.GraphicsDevice.SetRenderTarget(null);
					spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.PointClamp, null, null, null);
					spriteBatch.Draw((Texture2D)sceneTarget, Vector2.Zero, Color.White);
					spriteBatch.End();
				}
				catch
				{
				}
				this.DisableEffects("FxEnd", ex);
			}
			finally
			{
				if (restoreViewport)
				{
					// SetRenderTarget resets the viewport to the full target, so a caller that
					// drew into a sub-viewport needs it put back.
					base.GraphicsDevice.Viewport = viewport;
				}
			}
		}

		/// <summary>
		/// Ends a started pass without compositing, only unbinding the offscreen target.
		/// </summary>
		private void RestoreRenderTarget()
		{
			if (!this.effectPassActive)
			{
				return;
			}
			this.effectPassActive = false;
			try
			{
				base.GraphicsDevice.SetRenderTarget(null);
			}
			catch
			{
			}
		}

		private void SetShaderParameters(Viewport viewport)
		{
			// Every parameter is null-conditional, so a parameter the effect lacks is skipped.
			this.ParamTime?.SetValue(this.gradeSaturation);
			this.ParamResolution?.SetValue(new Vector3(this.tintRed, this.tintGreen, this.tintBlue));
			this.ParamColor?.SetValue(MathHelper.ToRadians(this.hueAngle));
			this.ParamExposure?.SetValue(this.exposure);
			this.ParamPosterize?.SetValue((float)this.posterizeLevels);
			if (this.rippleAmount > 0.01f && this.noiseTexture != null)
			{
				this.ParamNoiseTexture?.SetValue(this.noiseTexture);
				// The noise texture repeats every 166 screen pixels, and the offset scrolls by the
				// same unit.
				this.ParamNoiseScale?.SetValue(new Vector2((float)viewport.Width / 166f, (float)viewport.Height / 166f));
				this.ParamNoiseOffset?.SetValue(new Vector2(this.noiseTime * 0.9f, this.noiseTime * 0.5f) / 166f);
				// Ripple is converted from pixels to texture coordinates: 6 pixels across a
				// 1200-pixel-wide viewport gives 0.005. A zero ripple disables the distortion when
				// there is no ripple or no noise texture.
				this.ParamRipple?.SetValue(new Vector2(this.rippleAmount / (float)viewport.Width, this.rippleAmount / (float)viewport.Height));
				return;
			}
			this.ParamRipple?.SetValue(Vector2.Zero);
		}

		/// <summary>
		/// Decides whether the grade technique is worth running; with bloom only, the scene is
		/// drawn plainly and bloom is added on top.
		/// </summary>
		private bool NeedsPostProcess()
		{
			return Math.Abs(this.gradeSaturation - 1f) > 0.005f || Math.Abs(this.tintRed - 1f) > 0.005f || Math.Abs(this.tintGreen - 1f) > 0.005f || Math.Abs(this.tintBlue - 1f) > 0.005f || this.hueAngle > 0.01f || this.exposure > 0.01f || this.posterizeLevels > 1 || this.rippleAmount > 0.01f;
		}

		/// <summary>
		/// Channels below 1 are drawn as a solid color in the first overlay; channels above 1 and
		/// exposure are added in a second, additive overlay at 45% of the excess plus 35% of
		/// exposure, so a red tint of 1.04 adds 0.018 to red.
		/// </summary>
		private void DrawColorOverlay(Viewport viewport)
		{
			Rectangle bounds = new Rectangle(0, 0, viewport.Width, viewport.Height);
			float red = Math.Min(this.tintRed, 1f);
			float green = Math.Min(this.tintGreen, 1f);
			float blue = Math.Min(this.tintBlue, 1f);
			if (red < 0.995f || green < 0.995f || blue < 0.995f)
			{
				this.spriteBatch.Begin(SpriteSortMode.Deferred, this.AlphaBlendState, null, null, null, null);
				this.spriteBatch.Draw(this.pixelTexture, bounds, new Color(red, green, blue));
				this.spriteBatch.End();
			}
			float boostRed = Math.Max(this.tintRed - 1f, 0f) * 0.45f;
			float boostGreen = Math.Max(this.tintGreen - 1f, 0f) * 0.45f;
			float boostBlue = Math.Max(this.tintBlue - 1f, 0f) * 0.45f;
			float exposureBoost = (this.exposure > 0.01f) ? (this.exposure * 0.35f) : 0f;
			if (boostRed + boostGreen + boostBlue + exposureBoost > 0.002f)
			{
				this.spriteBatch.Begin(SpriteSortMode.Deferred, this.additiveBlend, null, null, null, null);
				this.spriteBatch.Draw(this.pixelTexture, bounds, new Color(Math.Min(boostRed + exposureBoost, 1f), Math.Min(boostGreen + exposureBoost, 1f), Math.Min(boostBlue + exposureBoost, 1f), 1f));
				this.spriteBatch.End();
			}
			if (this.gradeSaturation < 0.995f)
			{
				// Desaturation is approximated with a mid-gray layer whose alpha is 60% of the
				// saturation shortfall; a saturation of 0.5 gives 0.3.
				float grayAlpha = (1f - this.gradeSaturation) * 0.6f;
				// A null blend state makes SpriteBatch use its default alpha blending.
				this.spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null);
				this.spriteBatch.Draw(this.pixelTexture, bounds, new Color(128, 128, 128) * grayAlpha);
				this.spriteBatch.End();
			}
		}

		/// <summary>
		/// Runs only once per run, so a missing resource or a load failure leaves Effect null for
		/// good and every later frame uses the overlay fallback.
		/// </summary>
		private void LoadShader()
		{
			if (this.shaderLoadAttempted)
			{
				return;
			}
			this.shaderLoadAttempted = true;
			try
			{
				using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ScreenFx.mgfxo"))
				{
					if (manifestResourceStream == null)
					{
						MainGame.LogBoot("ScreenFx: 셰이더 리소스 없음 — 폴백 경로");
					}
					else
					{
						byte[] bytes = new byte[manifestResourceStream.Length];
						int offset = 0;
						// Stream.Read can return fewer bytes than asked for, so it loops until the
						// buffer is full or the stream ends.
						while (offset < bytes.Length)
						{
							int read = manifestResourceStream.Read(bytes, offset, bytes.Length - offset);
							if (read <= 0)
							{
								break;
							}
							offset += read;
						}
						Effect effect = new Effect(base.GraphicsDevice, bytes);
						this.TechniqueBlur = effect.Techniques["Grade"];
						this.TechniqueBloom = effect.Techniques["Bright"];
						this.ParamTime = effect.Parameters["Saturation"];
						this.ParamResolution = effect.Parameters["Tint"];
						this.ParamColor = effect.Parameters["HueAngle"];
						this.ParamExposure = effect.Parameters["Exposure"];
						this.ParamPosterize = effect.Parameters["Posterize"];
						this.ParamRipple = effect.Parameters["Ripple"];
						this.ParamNoiseOffset = effect.Parameters["NoiseOffset"];
						this.ParamNoiseScale = effect.Parameters["NoiseScale"];
						this.ParamBloomThreshold = effect.Parameters["BloomThreshold"];
						this.ParamBloomGain = effect.Parameters["BloomGain"];
						this.ParamNoiseTexture = effect.Parameters["NoiseTexture"];
						this.noiseTexture = this.CreateNoiseTexture();
						// Effect is assigned only after every lookup and the noise texture
						// succeed, so other methods see either a fully set up effect or null.
						this.Effect = effect;
						MainGame.LogBoot("ScreenFx: 셰이더 경로");
					}
				}
			}
			catch (Exception ex)
			{
				this.Effect = null;
				MainGame.LogBoot("ScreenFx: 셰이더 로드 실패 → 폴백: " + ex.GetType().Name + " " + ex.Message);
			}
		}

		/// <summary>
		/// Keeps the existing targets while PostTargetA is alive and the same size; otherwise all
		/// three are rebuilt together. The smaller targets round up and are never below 1 pixel, so
		/// a width of 1001 gives 251 and 126.
		/// </summary>
		private void CreateRenderTargets(int width, int height)
		{
			if (this.PostTargetA != null && !this.PostTargetA.IsDisposed && this.PostTargetA.Width == width && this.PostTargetA.Height == height)
			{
				return;
			}
			this.PostTargetA?.Dispose();
			this.PostTargetB?.Dispose();
			this.PostTargetC?.Dispose();
			this.PostTargetA = new RenderTarget2D(base.GraphicsDevice, width, height);
			this.PostTargetB = new RenderTarget2D(base.GraphicsDevice, Math.Max(1, (width + 3) / 4), Math.Max(1, (height + 3) / 4));
			this.PostTargetC = new RenderTarget2D(base.GraphicsDevice, Math.Max(1, (width + 7) / 8), Math.Max(1, (height + 7) / 8));
		}

		private bool ShouldApplyBlur()
		{
			// Off for good after a blur failure; otherwise on when ui.e() returns true, when
			// neither isDetached nor either primary screen state holds, or when EffectVolume is
			// above 0.
			return !this.panelBlurDisabled && (this.ui.e() || !(this.isDetached || this.screen == MainGame.ScreenState.GroupAPrimary || this.screen == MainGame.ScreenState.GroupBPrimary) || this.EffectVolume > 0f);
		}

		private void DisposeBlurTargets()
		{
			try
			{
				this.SceneTarget?.Dispose();
				this.BloomTarget?.Dispose();
				this.OffscreenTarget?.Dispose();
				this.OverlayTarget?.Dispose();
			}
			catch
			{
			}
			// The fields are cleared even if disposing threw, so the next ApplyPanelBlur sees null
			// and rebuilds.
			this.OverlayTarget = null;
			this.SceneTarget = null;
			this.BloomTarget = null;
			this.OffscreenTarget = null;
			this.ui.A(null, Rectangle.Empty);
		}

		private void ApplyPanelBlur(RenderTarget2D source, Viewport viewport)
		{
			if (!this.ShouldApplyBlur())
			{
				return;
			}
			try
			{
				int width = source.Width;
				int height = source.Height;
				int halfWidth = Math.Max(1, (width + 1) / 2);
				int halfHeight = Math.Max(1, (height + 1) / 2);
				// The half-size overlay target stands in for the whole set, since all four are
				// created together from the same source size.
				if (this.OverlayTarget == null || this.OverlayTarget.IsDisposed || this.OverlayTarget.Width != halfWidth || this.OverlayTarget.Height != halfHeight)
				{
					this.DisposeBlurTargets();
					this.SceneTarget = this.CreateRenderTarget((width + 3) / 4, (height + 3) / 4);
					this.BloomTarget = this.CreateRenderTarget((width + 7) / 8, (height + 7) / 8);
					this.OffscreenTarget = this.CreateRenderTarget((width + 7) / 8, (height + 7) / 8);
					this.OverlayTarget = this.CreateRenderTarget(halfWidth, halfHeight);
				}
				// Shrinks the scene to quarter size with a light blur, copies it to eighth size,
				// blurs it three times with growing radii by swapping between the two eighth-size
				// targets, then scales the result up to half size.
				this.RunBlurPass(source, this.SceneTarget, 1f);
				this.RunBlurPass(this.SceneTarget, this.BloomTarget, 0f);
				this.RunBlurPass(this.BloomTarget, this.OffscreenTarget, 1.5f);
				this.RunBlurPass(this.OffscreenTarget, this.BloomTarget, 2.5f);
				this.RunBlurPass(this.BloomTarget, this.OffscreenTarget, 3.5f);
				this.RunBlurPass(this.OffscreenTarget, this.OverlayTarget, 0f);
				this.ui.A(this.OverlayTarget, new Rectangle(viewport.X, viewport.Y, viewport.Width, viewport.Height));
			}
			catch (Exception ex)
			{
				this.panelBlurDisabled = true;
				try
				{
					// Ends a batch that a failed RunBlurPass may have left open, so later Begin
					// calls do not throw.
					this.spriteBatch.End();
				}
				catch
				{
				}
				this.DisposeBlurTargets();
				MainGame.LogBoot("ScreenFx: panel blur disabled: " + ex.GetType().Name + " " + ex.Message);
			}
		}

		/// <summary>
		/// A radius of 0 or less makes a plain resampling copy; otherwise the source is drawn once
		/// and then four more times offset diagonally, with weights 1/2, 1/3, 1/4 and 1/5, blended
		/// over it.
		/// </summary>
		private void RunBlurPass(Texture2D source, RenderTarget2D target, float radius)
		{
			this.GraphicsDevice.SetRenderTarget(target);
			Vector2 scale = new Vector2((float)target.Width / (float)source.Width, (float)target.Height / (float)source.Height);
			if (radius <= 0f)
			{
				this.spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearClamp, null, null, null);
				this.spriteBatch.Draw(source, target.Bounds, Color.White);
				this.spriteBatch.End();
				return;
			}
			this.spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null, null);
			this.spriteBatch.Draw(source, target.Bounds, Color.White);
			// The offset is given in source pixels and converted to target pixels: a 1000-wide
			// source into a 250-wide target at radius 1 shifts by 0.25 target pixels.
			float offsetX = radius * scale.X;
			float offsetY = radius * scale.Y;
			for (int i = 0; i < 4; i++)
			{
				// The values of i map to the corners: 0 up-left, 1 up-right, 2 down-left, 3
				// down-right.
				Vector2 offset = new Vector2(((i & 1) == 0) ? (-offsetX) : offsetX, (i < 2) ? (-offsetY) : offsetY);
				this.spriteBatch.Draw(source, offset, null, Color.White * (1f / (float)(i + 2)), 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
			}
			this.spriteBatch.End();
		}

		/// <summary>
		/// Builds a 128 by 128 distortion texture from sums of sines whose whole-number frequencies
		/// complete full periods across the tile, so it repeats without seams. The fixed seed gives
		/// the same texture on every run.
		/// </summary>
		private Texture2D CreateNoiseTexture()
		{
			Color[] pixels = new Color[16384];
			Random random = new Random(7);
			float[] phases = new float[12];
			for (int i = 0; i < phases.Length; i++)
			{
				phases[i] = (float)(random.NextDouble() * 6.2831854820251465);
			}
			for (int y = 0; y < 128; y++)
			{
				for (int x = 0; x < 128; x++)
				{
					float u = (float)x / 128f * 6.2831855f;
					float v = (float)y / 128f * 6.2831855f;
					float red = 0.5f + 0.3f * MathF.Sin(2f * u + phases[0]) * MathF.Cos(2f * v + phases[1]) + 0.2f * MathF.Sin(2f * v + phases[2] + MathF.Sin(2f * u + phases[3])) + 0.12f * MathF.Sin(5f * u + phases[4]) * MathF.Cos(5f * v + phases[5]);
					float green = 0.5f + 0.3f * MathF.Cos(2f * u + phases[6]) * MathF.Sin(2f * v + phases[7]) + 0.2f * MathF.Cos(2f * u + phases[8] + MathF.Sin(2f * v + phases[9])) + 0.12f * MathF.Cos(5f * u + phases[10]) * MathF.Sin(5f * v + phases[11]);
					// Red and green carry the two distortion components around 0.5, clamped to 0
					// to 1; blue stays at 0.5.
					pixels[y * 128 + x] = new Color(Math.Clamp(red, 0f, 1f), Math.Clamp(green, 0f, 1f), 0.5f);
				}
			}
			Texture2D texture = new Texture2D(base.GraphicsDevice, 128, 128);
			texture.SetData<Color>(pixels);
			return texture;
		}

		/// <summary>
		/// Turns off the whole effect path for the rest of the run and releases every render
		/// target, so a device or shader fault costs effects, not frames.
		/// </summary>
		private void DisableEffects(string stage, Exception error)
		{
			this.effectsDisabled = true;
			this.effectPassActive = false;
			try
			{
				this.PostTargetA?.Dispose();
				this.PostTargetB?.Dispose();
				this.PostTargetC?.Dispose();
			}
			catch
			{
			}
			this.PostTargetA = null;
			this.PostTargetB = null;
			this.PostTargetC = null;
			this.DisposeBlurTargets();
			MainGame.LogBoot(string.Format("ScreenFx: disabled at {0}: {1} {2}", stage, error.GetType().Name, error.Message));
		}

		private static bool IsSpecialMode(int mode)
		{
			return mode == 9;
		}
	}
}
