using System;
using System.Runtime.InteropServices;
using CharacterDestruction;
using Enemies;
using ForgeCore;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeVisual
{
  public static class Outlines
  {
    /// <summary>Whether the player has outlines switched on.</summary>
    public static bool Enabled => Plugin.Outlines.Value;

    /// <summary>
    /// Outlines one object in a colour. Among several outlines on one target the highest
    /// priority draws. Seconds stop the outline after a while (0 lasts until it is removed);
    /// xRay draws it through walls. Not applied, with a message naming the mistake: a missing
    /// target, or a colour or seconds the rules refuse. An outline whose target is destroyed
    /// is dropped.
    /// </summary>
    public static OutlineHandle Add( string modId, GameObject target, OutlineColor color,
                                      int priority = 0, float seconds = 0f, bool xRay = false )
    {
      // Checked first, so a destroyed target's name is never read.
      if ( ForgeCore.NativeObjects.Gone( target ) )
      {
        Plugin.Logger.ErrorOnce( "visual-outline-not-added-target-object-missing",
          modId + ": outline not added: the target object is missing." );
        return null;
      }
      // A null problem means the colour and seconds were accepted.
      var problem = OutlineRules.Problem( color, seconds );
      if ( problem != null )
      {
        Plugin.Logger.ErrorOnce( "visual-outline-not-added",
          modId + ": outline not added to " + target.name + ": " + problem + "." );
        return null;
      }
      return OutlineDraw.Claim( target, color, priority, seconds, xRay );
    }

    /// <summary>The enemy's own object. Same rules as the GameObject overload.</summary>
    public static OutlineHandle Add( string modId, EnemyAgent enemy, OutlineColor color,
                                      int priority = 0, float seconds = 0f, bool xRay = false )
    {
      if ( ForgeCore.NativeObjects.Gone( enemy ) )
      {
        Plugin.Logger.ErrorOnce( "visual-outline-not-added-enemy-missing",
          modId + ": outline not added: the enemy is missing." );
        return null;
      }
      return Add( modId, enemy.gameObject, color, priority, seconds, xRay );
    }

    /// <summary>
    /// Registers a named enemy outline drawn in the colours of its style (the default style
    /// when none is given). Its id is the mod's id and the name joined by a slash. Not added,
    /// with a message, when the mod id or the name is blank, the style is refused or the name
    /// is already taken. The outline is off until its Active is set on.
    /// </summary>
    public static EnemyOutline AddEnemyOutline( string modId, string name,
                                                EnemyOutlineStyle style = null )
    {
      // The id is built before the blank check so the message shows what was given.
      var id = modId + "/" + name;
      if ( string.IsNullOrWhiteSpace( modId ) || string.IsNullOrWhiteSpace( name ) )
      {
        Plugin.Logger.ErrorOnce( "visual-enemy-outline-not-added-give-your",
          "Enemy outline '" + id + "' not added: give your plugin ID and a name." );
        return null;
      }
      style = style ?? new EnemyOutlineStyle();
      var problem = style.Problem();
      if ( problem != null )
      {
        Plugin.Logger.ErrorOnce( "visual-enemy-outline-not-added",
          id + ": enemy outline not added: " + problem + "." );
        return null;
      }
      // The id is compared ordinally, so names differing only in case are different outlines.
      if ( Registered.ContainsKey( id ) )
      {
        Plugin.Logger.ErrorOnce( "visual-enemy-outline-not-added-name-already",
          id + ": enemy outline not added: the name is already taken." );
        return null;
      }
      var outline = new EnemyOutline( id, style );
      Registered[ id ] = outline;
      // The first registration installs the patches and limb hooks.
      OutlineDraw.Used();
      return outline;
    }

    internal static void Forget( EnemyOutline outline )
    {
      // Only the exact instance is removed, so removing an old outline never drops a newer outline
      // registered later under the same id.
      if ( Registered.TryGetValue( outline.Id, out var current ) && ReferenceEquals( current, outline ) )
        Registered.Remove( outline.Id );
    }

    internal static bool Any => Registered.Count > 0;

    static readonly System.Collections.Generic.Dictionary<string, EnemyOutline> Registered =
      new System.Collections.Generic.Dictionary<string, EnemyOutline>( StringComparer.Ordinal );
  }

  /// <summary>Removes the outline it was handed back. Holds nothing else: forgetting it is harmless.</summary>
  public sealed class OutlineHandle
  {
    internal readonly int Slot;
    internal readonly int Generation;

    internal OutlineHandle( int slot, int generation )
    {
      Slot = slot;
      Generation = generation;
    }

    /// <summary>True while this outline has been neither removed nor expired.</summary>
    public bool Active => OutlineDraw.Holds( this );

    /// <summary>Takes this outline off its target at once. Harmless to remove twice.</summary>
    public void Remove() => OutlineDraw.Release( this );
  }

  /// <summary>A named enemy outline: drawn while Active, in the colours of its Style.</summary>
  public sealed class EnemyOutline
  {
    EnemyOutlineStyle _style;

    internal EnemyOutline( string id, EnemyOutlineStyle style )
    {
      Id = id;
      _style = style;
    }

    public string Id { get; }

    public bool Active
    {
      get => OutlineDraw.IsOn( this );
      set => OutlineDraw.SetActive( this, value );
    }

    /// <summary>A style the rules refuse is not taken, with a message; the old one stays.</summary>
    public EnemyOutlineStyle Style
    {
      get => _style;
      set
      {
        // Unlike AddEnemyOutline, which falls back to the default style, a null style is refused
        // here.
        if ( value == null )
          throw new ArgumentNullException( nameof( value ) );
        var problem = value.Problem();
        if ( problem != null )
        {
          Plugin.Logger.ErrorOnce( "visual-enemy-outline-style-refused",
            Id + ": enemy outline style refused: " + problem + "." );
          return;
        }
        _style = value;
        OutlineDraw.StyleChanged( this );
      }
    }

    /// <summary>Switches the outline off and frees its name.</summary>
    public void Remove()
    {
      // Switched off before the name is freed.
      OutlineDraw.SetActive( this, false );
      Outlines.Forget( this );
    }
  }

  /// <summary>
  /// Draws the outlines: the claims on single objects and the enemies the active enemy
  /// outline tracks, rendered into a mask by a command buffer on the game's camera and laid
  /// over the frame. Destroyed limbs are cut out of the mask.
  /// </summary>
  internal static partial class OutlineDraw
  {
    const int MaxRenderers = 48;

    const int MaxSubmeshes = 8;

    /// <summary>Frames between looks for the game's camera when there is none.</summary>
    const int CameraRecheckFrames = 30;

    /// <summary>How many bodies one rebuild or rescan gathers renderers for.</summary>
    const int CollectsPerFrame = 4;

    /// <summary>The most limb cuts the shader takes per body.</summary>
    const int MaxCuts = 4;

    /// <summary>
    /// These pass indexes must match the order of the passes in the outline shader.
    /// </summary>
    const int PassFill = 0;
    const int PassComposite = 1;
    const int PassFillXRay = 2;
    const int PassSilhouette = 3;

    internal static void Used()
    {
      if ( _patched )
        return;
      // Set before patching, so the hooks are never installed twice.
      _patched = true;
      ForgeCore.Patches.Lazy( Plugin.Id, harmony =>
      {
        harmony.CreateClassProcessor( typeof( OutlineOverFramePatch ) ).Patch();
      } ).Ensure();
      // Both kinds of enemy limb report their destruction here.
      ForgeCore.GameHooks.EnemyLimbDestroyed.After( ( Dam_EnemyDamageLimb limb, bool killed ) => OutlineLimbPatch.Destroyed( limb ) );
      ForgeCore.GameHooks.EnemyCustomLimbDestroyed.After( ( Dam_EnemyDamageLimb_Custom limb, bool killed ) => OutlineLimbPatch.Destroyed( limb ) );
    }

    static readonly OutlineScopes<EnemyOutline> Scopes = new OutlineScopes<EnemyOutline>();
    static readonly EnemyOutlineTracker Tracker = new EnemyOutlineTracker();
    static readonly OutlineClaims Claims = new OutlineClaims();
    static Body[] _claimed = new Body[ 16 ];
    static ClaimLook[] _looks = new ClaimLook[ 16 ];
    static int _cameraWait;

    struct Body
    {
      public IntPtr Pointer;
      public GameObject Root;
      public EnemyAgent Agent;
      public Transform Transform;
      public Renderer[] Renderers;
      public int[] Submeshes;
      public bool[] Cut;
      public Matrix4x4[] CutMtx;
      public Vector4 CutInverts;
      public int CutCount;
      public bool LimbHit;
      public bool Culled;
      public bool Known;
      public EnemyAlert Seen;
      public float WakeUntil;
      public float NextScan;
    }

    /// <summary>How a claim on a single object is drawn.</summary>
    struct ClaimLook
    {
      public OutlineColor Color;
      public bool XRay;
    }

    static int _screenHeight;
    static int _settleFrames;
    static bool _failed;
    static bool _dirty;
    static bool _warmTried;
    static bool _patched;
    static bool _shown;
    static float _lineWidth;
    static IntPtr _hud;
    static readonly int ColorId = Shader.PropertyToID( "_ForgeOutlineColor" );
    static readonly int ParamsId = Shader.PropertyToID( "_ForgeOutlineParams" );
    static readonly int CutMtxId = Shader.PropertyToID( "_EllipsoidMtx" );
    static readonly int CutInvertsId = Shader.PropertyToID( "_EllipsoidInverts" );
    static readonly int CutCountId = Shader.PropertyToID( "_EllipsoidCount" );

    static CommandBuffer _buffer;
    static Material _material;
    static RenderTexture _mask;
    static Camera _camera;
    static Transform _cameraTransform;
    static Body[] _tracked = new Body[ 64 ];
    static readonly System.Collections.Generic.List<EnemyAgent> _enemies = new System.Collections.Generic.List<EnemyAgent>();
    static int _walked;
    static int _version = -1;

    internal static OutlineHandle Claim( GameObject target, OutlineColor color, int priority, float seconds, bool xRay )
    {
      Used();
      var agent = target.GetComponent<EnemyAgent>();
      // Claims on an enemy are keyed by its EnemyAgent's pointer even when its GameObject is
      // given, so both overloads share one key and the claim can be matched against the tracked
      // enemies by pointer.
      var pointer = agent != null ? agent.Pointer : target.Pointer;
      var slot = Claims.Add( pointer.ToInt64(), priority, OutlineRules.Until( Time.time, seconds ) );
      // _claimed grows to at least Claims.Capacity, and at least doubles. _looks is kept the same
      // length because both are indexed by claim slot.
      if ( _claimed.Length < Claims.Capacity )
      {
        Array.Resize( ref _claimed, System.Math.Max( Claims.Capacity, _claimed.Length * 2 ) );
        Array.Resize( ref _looks, _claimed.Length );
      }
      var now = Time.time;
      // For six seconds after claiming, the body is gathered again every quarter second. After
      // that it is gathered again only while it has no renderers.
      _claimed[ slot ] = new Body { Pointer = pointer, Root = target, Agent = agent, Transform = target.transform, WakeUntil = now + OutlineRules.WakeSeconds, NextScan = now + OutlineRules.WakeScanSeconds };
      Collect( ref _claimed[ slot ] );
      _looks[ slot ] = new ClaimLook { Color = color, XRay = xRay };
      _dirty = true;
      // The handle carries the slot's generation, so a handle kept after its slot was reused for a
      // newer claim reports inactive and cannot remove that newer claim.
      return new OutlineHandle( slot, Claims.Generation( slot ) );
    }

    internal static bool Holds( OutlineHandle handle )
      => Claims.Live( handle.Slot ) && Claims.Generation( handle.Slot ) == handle.Generation;

    internal static void Release( OutlineHandle handle )
    {
      if ( !Claims.Remove( handle.Slot, handle.Generation ) )
        return;             // removing twice is harmless
      // The body is reset to drop its references to the released object.
      _claimed[ handle.Slot ] = new Body();
      Blank();
    }

    internal static bool IsOn( EnemyOutline outline ) => Scopes.IsOn( outline );

    /// <summary>
    /// A rebuild is asked for only when the scopes report a change.
    /// </summary>
    internal static void SetActive( EnemyOutline outline, bool on ) { if ( Scopes.Set( outline, on ) ) _dirty = true; }

    /// <summary>
    /// Only the current outline's style is drawn, so changes to other styles need no rebuild.
    /// </summary>
    internal static void StyleChanged( EnemyOutline outline ) { if ( ReferenceEquals( Scopes.Current, outline ) ) _dirty = true; }

    internal static void Clear()
    {
      Claims.Clear();
      Array.Clear( _claimed, 0, _claimed.Length );
      Stop();
    }

    /// <summary>
    /// Once a frame, after the game has animated: ends claims and counts the limb settle down even
    /// while hidden; while outlines show, follows the camera, the screen height, the claims and the
    /// enemies the current enemy outline tracks, asking for a rebuild when what is drawn changed.
    /// </summary>
    internal static void Tick()
    {
      WarmUp();
      ExpireClaims();
      if ( _settleFrames > 0 && --_settleFrames == 0 )
      {
        SettleEnded();
        _dirty = true;
      }
      // Hidden, or with no camera to draw on: the picture is cleared and nothing else is followed.
      if ( Off() || !EnsureCamera() )
      {
        if ( _shown )
          Stop();
        return;
      }
      var height = EngineReads.ScreenHeight();
      if ( height != _screenHeight )
      {
        _screenHeight = height;
        _dirty = true;      // the line width follows the screen height
      }
      var now = Time.time;
      RescanClaims( now );
      var style = Scopes.Current?.Style;
      if ( style != null )
        Follow( style, now );
      WatchCulling();
    }

    // Reapplies at most RefreshPerFrame enemies a frame, walking the level's enemies slot by slot (read
    // again each time the walk has gone round them), then picks the ones the style draws.
    static void Follow( EnemyOutlineStyle style, float now )
    {
      if ( _walked >= _enemies.Count )
      {
        _walked = 0;
        _enemies.Clear();
        _enemies.AddRange( UnityEngine.Object.FindObjectsOfType<EnemyAgent>() );
        // _tracked holds every slot the tracker hands out; slots past the enemies are let go.
        if ( _tracked.Length < _enemies.Count )
          Array.Resize( ref _tracked, System.Math.Max( _enemies.Count, _tracked.Length * 2 ) );
        for ( var slot = _enemies.Count; slot < Tracker.Capacity; slot++ )
          if ( Tracker.Used( slot ) )
            Drop( slot );
      }
      for ( var step = System.Math.Min( OutlineRules.RefreshPerFrame, _enemies.Count ); step > 0; step--, _walked++ )
      {
        var slot = Tracker.NextSlot( _enemies.Count );
        var agent = _enemies[ slot ];
        if ( NativeObjects.Gone( agent ) )
        {
          if ( Tracker.Used( slot ) )
            Drop( slot );
          continue;
        }
        ref var body = ref _tracked[ slot ];
        var alert = Alert( agent );
        var generation = Tracker.Generation( slot );
        // A newcomer in the slot, or a sleeper that woke, is gathered again on the wake cadence while
        // it climbs out; a new generation tells the selection it is another enemy.
        if ( body.Agent != agent )
        {
          body = new Body { Pointer = agent.Pointer, Root = agent.gameObject, Agent = agent, Transform = agent.transform, WakeUntil = now + OutlineRules.WakeSeconds };
          generation++;
        }
        else if ( alert != EnemyAlert.Sleeping && Tracker.State( slot ) == EnemyAlert.Sleeping )
          body.WakeUntil = now + OutlineRules.WakeSeconds;
        if ( body.Renderers != null && OutlineRules.WakeScanDue( now, body.WakeUntil, body.NextScan ) )
        {
          body.NextScan = now + OutlineRules.WakeScanSeconds;
          body.Renderers = null;      // gathered again on the next rebuild
          _dirty |= Tracker.IsSelected( slot );
        }
        var at = BodyPosition( ref body );
        Tracker.Set( slot, generation, at.x, at.y, at.z, alert );
      }
      var eye = EngineReads.Position( _cameraTransform );
      var forward = EngineReads.Rotation( _cameraTransform ) * Vector3.forward;
      if ( Tracker.Select( style, eye.x, eye.y, eye.z, forward.x, forward.y, forward.z ) )
        _dirty = true;
    }

    // How alert the enemy is, read from its AI mode: a hibernating one sleeps, an aggressive one
    // hunts, a patrolling or scouting one is awake; one whose AI is off is not tracked.
    static EnemyAlert Alert( EnemyAgent agent ) => agent.AI.Mode switch
    {
      AgentMode.Hibernate => EnemyAlert.Sleeping,
      AgentMode.Agressive => EnemyAlert.Hunting,
      AgentMode.Off => EnemyAlert.Idle,
      _ => EnemyAlert.Awake
    };

    /// <summary>Lays the mask over the frame of the HUD camera it was built for, under that HUD.</summary>
    internal static void LayOver( IntPtr hud, RenderTexture frame )
    {
      if ( hud == _hud && _shown && !NativeObjects.Gone( _mask ) )
        Graphics.Blit( _mask, frame, _material, PassComposite );
    }

    /// <summary>
    /// Marks the enemy's claimed and tracked bodies as hit and starts the settle count, after which
    /// they are gathered again with their new cuts.
    /// </summary>
    internal static void LimbDestroyed( EnemyAgent? agent )
    {
      if ( NativeObjects.Gone( agent ) )
        return;
      var hit = false;
      for ( var slot = 0; slot < Tracker.Capacity; slot++ )
        if ( Tracker.Used( slot ) && _tracked[ slot ].Pointer == agent.Pointer )
          hit = _tracked[ slot ].LimbHit = true;
      for ( var slot = 0; slot < Claims.Capacity; slot++ )
        if ( Claims.Live( slot ) && _claimed[ slot ].Pointer == agent.Pointer )
          hit = _claimed[ slot ].LimbHit = true;
      if ( hit )
        _settleFrames = OutlineRules.LimbSettleFrames;
    }

    // Bodies whose limbs were hit are gathered again.
    static void SettleEnded()
    {
      // Tracked bodies only lose their renderers here and are gathered again under the rebuild's
      // budget. Claims are gathered again at once.
      for ( var slot = 0; slot < Tracker.Capacity; slot++ )
        if ( Tracker.Used( slot ) && _tracked[ slot ].LimbHit )
        {
          _tracked[ slot ].LimbHit = false;
          _tracked[ slot ].Renderers = null;      // gathered again on the next rebuild
          _tracked[ slot ].Submeshes = null;
        }
      for ( var slot = 0; slot < Claims.Capacity; slot++ )
        if ( Claims.Live( slot ) && _claimed[ slot ].LimbHit )
        {
          _claimed[ slot ].LimbHit = false;
          Collect( ref _claimed[ slot ] );
        }
    }

    static void Drop( int slot )
    {
      _tracked[ slot ] = new Body();
      if ( Tracker.Release( slot ) )
        Stop();
    }

    // Clears the drawn picture and the tracked selection.
    static void Stop()
    {
      Blank();
      Tracker.ClearSelection();
    }

    // Empties the command buffer and asks for a rebuild.
    static void Blank()
    {
      _shown = false;
      _buffer?.Clear();
      _dirty = true;      // rebuilt on the next render of the camera
    }

    // Drops expired claims and claims whose target is gone.
    static void ExpireClaims()
    {
      if ( Claims.Count == 0 )
        return;
      // When any claim expired, the drawn picture is cleared so the next render rebuilds without
      // it.
      if ( Claims.Expire( Time.time ) )
        Stop();
      for ( var slot = 0; slot < Claims.Capacity; slot++ )
        if ( Claims.Live( slot ) )
        {
          ref var body = ref _claimed[ slot ];
          // A claim whose target or transform was destroyed is removed with its current
          // generation, so its handle reports inactive.
          if ( NativeObjects.Gone( body.Root ) || NativeObjects.Gone( body.Transform ) )
          {
            Claims.Remove( slot, Claims.Generation( slot ) );
            body = new Body();
            Stop();
          }
        }
    }

    // Where the body is: the centre of its first live enabled renderer, or else its transform.
    static Vector3 BodyPosition( ref Body body )
    {
      if ( body.Renderers != null )
        foreach ( var renderer in body.Renderers )
          if ( !NativeObjects.Gone( renderer ) && renderer.enabled && EngineReads.Center( renderer, out var center ) )
            return center;
      return EngineReads.Position( body.Transform );
    }

    // Follows the culling of every claimed and tracked body.
    static void WatchCulling()
    {
      for ( var slot = 0; slot < Claims.Capacity; slot++ )
        if ( Claims.Live( slot ) )
          Watch( ref _claimed[ slot ] );
      for ( var position = 0; position < Tracker.SelectedCount; position++ )
        Watch( ref _tracked[ Tracker.SelectedSlot( position ) ] );
    }

    static void Watch( ref Body body )
    {
      var culled = IsCulled( body.Agent );
      if ( culled == body.Culled )
        return;
      body.Culled = culled;
      if ( !culled && body.Renderers != null )
        Collect( ref body );   // gathered again on the way back
      _dirty = true;
    }

    // Claims are gathered again on their scan cadence while awake or while they have no renderers, a few per frame.
    static void RescanClaims( float now )
    {
      // The budget counts gatherings, not slots looked at, so at most 4 bodies are gathered per
      // call.
      for ( int slot = 0, budget = 0; slot < Claims.Capacity && budget < CollectsPerFrame; slot++ )
      {
        if ( !Claims.Live( slot ) )
          continue;
        ref var body = ref _claimed[ slot ];
        if ( body.Renderers == null || now < body.NextScan )
          continue;
        // Past the wake window, a body is gathered again only while it has no renderers.
        if ( now >= body.WakeUntil && body.Renderers.Length > 0 )
          continue;
        body.NextScan = now + OutlineRules.WakeScanSeconds;
        Collect( ref body );
        budget++;
        _dirty = true;
      }
    }

    static bool IsCulled( EnemyAgent agent )
    {
      if ( NativeObjects.Gone( agent ) )
        return false;
      var culler = agent.MovingCuller;
      return culler != null && !culler.IsShown;
    }

    static bool Off()
    {
      if ( _failed ) return true;
      if ( Scopes.Current == null && Claims.Count == 0 ) return true;
      return !Plugin.Outlines.Value || Away();
    }

    // In the level, views that cover the scene hide the outlines.
    static bool Away()
    {
      // Outside the level, no focus state hides the outlines.
      if ( GameStateManager.CurrentStateName != eGameStateName.InLevel )
        return false;
      switch ( FocusStateManager.CurrentState )
      {
        case eFocusState.Map:
        case eFocusState.Inventory:
        case eFocusState.PlayerOptions:
        case eFocusState.PauseMenu:
        case eFocusState.DesktopReloadWait:
        case eFocusState.MainMenu:
          return true;
        default:
          return false;
      }
    }

    // Finds the game's camera and hooks the command buffer onto it; a destroyed camera is dropped and looked for again every CameraRecheckFrames.
    static bool EnsureCamera()
    {
      if ( !NativeObjects.Gone( _camera ) && !NativeObjects.Gone( _cameraTransform ) )
        return true;
      // Losing the camera also clears the tracked selection.
      if ( _camera is not null )
      {
        _camera = null;
        _cameraTransform = null;
        Tracker.ClearSelection();
      }
      // Post-decrement: after a failed search the wait is 30, so the next 30 calls return false
      // and the 31st searches again. A wait of zero searches at once.
      if ( _cameraWait-- > 0 )
        return false;
      _cameraWait = CameraRecheckFrames;
      var world = ClusteredRendering.Current;
      var wanted = world == null ? null : world.m_camera;
      if ( wanted == null )
        return false;
      // The material and the command buffer must exist before the buffer is attached to the
      // camera.
      if ( _material == null && !Prepare() )
        return false;
      var hud = wanted.GetComponent<UI_Apply>();
      if ( hud == null )
      {
        // A camera without UI_Apply turns outlines off for good. _failed is never cleared.
        _failed = true;
        Plugin.Logger.ErrorOnce( "visual-outlines-are-off-games-camera",
          "Outlines are off: the game's camera has no UI_Apply to lay the line under its HUD." );
        return false;
      }
      _hud = hud.Pointer;
      wanted.AddCommandBuffer( CameraEvent.AfterForwardAlpha, _buffer );
      _camera = wanted;
      _cameraTransform = wanted.transform;
      _dirty = true;
      return true;
    }

    // Builds the material and the mask and draws every pass once while the game is loading, so the first outlined frame does not pay for it.
    static void WarmUp()
    {
      // Warms up at most once, and only after the patches are in and outlines are switched on.
      if ( _material != null || _failed || _warmTried || !_patched || !Plugin.Outlines.Value )
        return;
      switch ( GameStateManager.CurrentStateName )
      {
        case eGameStateName.Init:
        case eGameStateName.InLevel:
          _warmTried = true;
          ForgeCore.LandingWork.Add( Plugin.Id, "outline-build", () =>
          {
            if ( _failed || ( _material == null && !Prepare() ) )
              return;
            // Sized to the screen, because the camera may not be known yet.
            Mask( Screen.width, Screen.height );
          } );
          ForgeCore.LandingWork.Add( Plugin.Id, "outline-draw", () =>
          {
            if ( !_failed && _material != null && !NativeObjects.Gone( _mask ) )
              DrawOnce();
          } );
          break;
      }
    }

    // Draws every pass onto a 16px target and throws the result away.
    static void DrawOnce()
    {
      // Same format as the mask, so the passes are drawn onto the kind of target they meet later.
      var sample = RenderTexture.GetTemporary( 16, 16, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear );
      try
      {
        Graphics.Blit( Texture2D.blackTexture, sample, _material, PassFill );
        Graphics.Blit( Texture2D.blackTexture, sample, _material, PassFillXRay );
        Graphics.Blit( Texture2D.blackTexture, sample, _material, PassSilhouette );
        Graphics.Blit( _mask, sample, _material, PassComposite );
      }
      catch ( Exception error )
      {
        Plugin.Logger.ErrorOnce( "visual-outline-passes-could-not-be-drawn", "Outline passes could not be drawn ahead of use (the first outlined frame pays for it): " + error );
      }
      finally
      {
        RenderTexture.ReleaseTemporary( sample );
      }
    }

    // Builds the material, the command buffer and the pre-render hook; on any failure outlines stay off.
    static bool Prepare()
    {
      try
      {
        if ( !EngineReads.Prepare( out var missing ) )
          throw new InvalidOperationException( "an engine call is missing (" + missing + ")" );
        var shader = Shaders.Outline
          ?? throw new InvalidOperationException( "the outline shader is not loaded" );
        _material = new Material( shader ) { hideFlags = HideFlags.HideAndDontSave };
        _buffer = new CommandBuffer { name = "ForgeVisual outline" };
        // The callback is combined with any already on onPreRender so other listeners keep
        // running. The casts are needed to turn the managed method into the IL2CPP delegate type.
        Camera.onPreRender = Camera.onPreRender == null
          ? (Camera.CameraCallback)(Action<Camera>)BeforeRender
          : Il2CppSystem.Delegate.Combine( Camera.onPreRender, (Camera.CameraCallback)(Action<Camera>)BeforeRender ).Cast<Camera.CameraCallback>();
        return true;
      }
      catch ( Exception error )
      {
        // Any failure here leaves outlines off for the rest of the session; Prepare is not tried
        // again.
        _failed = true;
        Plugin.Logger.ErrorOnce( "visual-outlines-are-off", "Outlines are off: " + error + "." );
        return false;
      }
    }

    // Records the draws of this frame's outlines into the mask: the claims first, then the tracked enemies in the style's colours.
    static void Rebuild( EnemyOutlineStyle style )
    {
      // Cleared first so a body deferred by the per-rebuild budget can set it again and be drawn
      // on the next render.
      _dirty = false;
      var buffer = _buffer;
      buffer.Clear();
      _shown = false;
      if ( Tracker.SelectedCount == 0 && Claims.Count == 0 )
        return;
      _shown = true;
      var mask = Mask();
      // Colour goes to the mask, while depth stays the camera's currently active depth buffer.
      buffer.SetRenderTarget( mask, BuiltinRenderTextureType.CurrentActive );
      // Only colour is cleared; the depth is left as it is.
      buffer.ClearRenderTarget( false, true, Color.clear );
      // Without a style the width is 1.6, scaled to the screen height.
      var width = OutlineRules.PixelWidth( style?.Width ?? OutlineRules.DefaultWidth, _screenHeight );
      _lineWidth = width;
      if ( Claims.Count > 0 )
      {
        // Claims fill the Range and FadeDistance slots the style fills further down: a range of
        // 1e6 and the smallest fade.
        buffer.SetGlobalVector( ParamsId, new Vector4( width, OutlineRules.Unlimited, 0.001f, 0 ) );
        for ( var slot = 0; slot < Claims.Capacity; slot++ )
          if ( Claims.Live( slot ) && Claims.Winner( Claims.Key( slot ) ) == slot )
            // A claim below the style's priority yields to the enemy outline when that tracks the same body.
            if ( style == null || Claims.Priority( slot ) >= style.Priority || !AutomaticHolds( _claimed[ slot ].Pointer ) )
            {
              var look = _looks[ slot ];
              Draw( buffer, ref _claimed[ slot ], look.Color, look.XRay ? PassFillXRay : PassFill );
            }
      }
      if ( style != null && Tracker.SelectedCount > 0 )
      {
        // The fade is floored at 0.001, the same value claims use, so a zero or negative
        // FadeDistance is never passed.
        buffer.SetGlobalVector( ParamsId, new Vector4( width, style.Range, System.Math.Max( style.FadeDistance, 0.001f ), 0 ) );
        var collectedThisFrame = 0;
        for ( var position = 0; position < Tracker.SelectedCount; position++ )
        {
          ref var body = ref _tracked[ Tracker.SelectedSlot( position ) ];
          if ( Claims.Count > 0 )
          {
            // A claim at or above the style's priority on this enemy is drawn in the claim loop
            // instead.
            if ( Claims.Overrides( body.Pointer.ToInt64(), style.Priority ) )
              continue;     // a claim draws instead
          }
          if ( body.Renderers == null )
          {
            // At most CollectsPerFrame bodies are gathered per rebuild; the rest wait for the next.
            if ( collectedThisFrame == CollectsPerFrame )
            {
              _dirty = true;
              continue;
            }
            collectedThisFrame++;
            Collect( ref body );
          }
          Draw( buffer, ref body, style.ColorOf( Tracker.SelectedState( position ) ), style.XRay ? PassFillXRay : PassFill );
        }
      }
      // The camera's own target is restored after the mask draws.
      buffer.SetRenderTarget( BuiltinRenderTextureType.CameraTarget );
    }

    static bool AutomaticHolds( IntPtr pointer )
    {
      for ( var position = 0; position < Tracker.SelectedCount; position++ )
        if ( _tracked[ Tracker.SelectedSlot( position ) ].Pointer == pointer )
          return true;
      return false;
    }

    // One body's draws: its live, enabled, active renderers, each material slot once, with the limb cuts set for the renderers that carry them.
    static void Draw( CommandBuffer buffer, ref Body body, OutlineColor color, int pass )
    {
      // Culling is read again at draw time, not taken from the last watch.
      body.Culled = IsCulled( body.Agent );
      if ( body.Culled )
        return;
      var r = Mathf.GammaToLinearSpace( color.R ); // colours are given in gamma; the shader works in linear
      var g = Mathf.GammaToLinearSpace( color.G );
      var b = Mathf.GammaToLinearSpace( color.B );
      buffer.SetGlobalVector( ColorId, new Vector4( r, g, b, color.A ) );
      // The cut matrices and inverts are set only for a body with cuts. Renderers of other bodies
      // get a cut count of zero.
      if ( body.CutCount > 0 )
      {
        buffer.SetGlobalMatrixArray( CutMtxId, body.CutMtx );
        buffer.SetGlobalVector( CutInvertsId, body.CutInverts );
      }
      var renderers = body.Renderers;
      if ( renderers == null )
        return;
      // Starts at -1 so the first drawn renderer always sets the cut count. After that, the count
      // is only recorded when it changes between renderers.
      var cutCount = -1;
      for ( var index = 0; index < renderers.Length; index++ )
      {
        var renderer = renderers[ index ];
        if ( NativeObjects.Gone( renderer ) || !renderer.enabled || !renderer.gameObject.activeInHierarchy )
          continue;
        // Renderers that the destruction component does not list draw with no cuts even when the
        // body has some.
        var count = body.Cut[ index ] ? body.CutCount : 0;
        if ( count != cutCount )
        {
          cutCount = count;
          buffer.SetGlobalFloat( CutCountId, count );
        }
        // Each renderer draws at most MaxSubmeshes material slots, as counted when it was
        // gathered.
        for ( var submesh = 0; submesh < body.Submeshes[ index ]; submesh++ )
        {
          // The plain fill draws the silhouette pass first.
          if ( pass == PassFill )
            buffer.DrawRenderer( renderer, _material, submesh, PassSilhouette );
          buffer.DrawRenderer( renderer, _material, submesh, pass );
        }
      }
    }

    // Rebuilds the draws before the game's camera renders, when something changed and outlines are showing.
    static void BeforeRender( Camera camera )
    {
      // Other cameras render without these draws.
      if ( camera == _camera )
      {
       if ( _dirty && !Off() )
       {
        Rebuild( Scopes.Current?.Style );
       }
      }
    }

    // The mask at the camera's size.
    static RenderTexture Mask()
      => Mask( _camera.pixelWidth, _camera.pixelHeight );

    // The mask at the given size: a size change makes a new one.
    static RenderTexture Mask( int width, int height )
    {
      // A mask of the same size is reused; a size change releases and destroys the old one first.
      if ( !NativeObjects.Gone( _mask ) && _mask.width == width && _mask.height == height )
        return _mask;
      if ( !NativeObjects.Gone( _mask ) )
      {
        _mask.Release();
        UnityEngine.Object.Destroy( _mask );
      }
      _mask = new RenderTexture( width, height, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear );
      _mask.name = "ForgeVisual outline mask";
      _mask.hideFlags = HideFlags.HideAndDontSave;
      _mask.filterMode = FilterMode.Point;
      _mask.Create();
      return _mask;
    }

    // Gathers the body's solid mesh renderers, largest first, at most MaxRenderers, with each one's draw count (its material slots, at most MaxSubmeshes), then its limb cuts.
    static void Collect( ref Body body )
    {
      var found = new System.Collections.Generic.List<Renderer>();
      // Inactive children are left out.
      foreach ( var renderer in body.Root.GetComponentsInChildren<Renderer>( false ) )
        if ( renderer.TryCast<SkinnedMeshRenderer>() != null || renderer.TryCast<MeshRenderer>() != null )
          if ( renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly && Solid( renderer ) )
            found.Add( renderer );
      // Sorting largest first means the MaxRenderers cap of 48 keeps the biggest meshes.
      found.Sort( ( a, b ) => b.bounds.size.sqrMagnitude.CompareTo( a.bounds.size.sqrMagnitude ) );  // the largest first
      var kept = new System.Collections.Generic.List<Renderer>();
      OutlineDrawSet.Collect<Renderer>( found, r => !NativeObjects.Gone( r ) && r.enabled && r.sharedMaterials.Length > 0, MaxRenderers, kept );
      var counts = new int[ kept.Count ];
      for ( var index = 0; index < counts.Length; index++ )
        counts[ index ] = System.Math.Min( kept[ index ].sharedMaterials.Length, MaxSubmeshes );
      body.Renderers = kept.ToArray();
      body.Submeshes = counts;
      ReadCuts( ref body );
    }

    // A renderer qualifies when any of its materials draws a solid surface (render queue at most 2500).
    static bool Solid( Renderer renderer )
    {
      foreach ( var material in renderer.sharedMaterials )
        if ( material != null && material.renderQueue <= 2500 )
          return true;
      return false;
    }

    // The limb cuts, read from the enemy's destruction property block: which gathered renderers carry them, and up to MaxCuts cut ellipsoids.
    static void ReadCuts( ref Body body )
    {
      body.CutCount = 0;
      body.CutMtx = null;
      var renderers = body.Renderers;
      body.Cut = new bool[ renderers.Length ];
      // Plain objects have no destruction component, so their bodies carry no cuts.
      if ( body.Agent == null ) return;
      var destruction = body.Agent.GetComponentInChildren<CD_CharacterDestruction>();
      var block = destruction == null ? null : destruction.m_propertyBlock;
      var renderersOfBlock = destruction == null ? null : destruction.m_renderers;
      if ( block == null || renderersOfBlock == null ) return;
      for ( var index = 0; index < renderers.Length; index++ )
        for ( var i = 0; i < renderersOfBlock.Length; i++ )
          if ( renderersOfBlock[ i ] != null && renderersOfBlock[ i ].Pointer == renderers[ index ].Pointer )
          {
            body.Cut[ index ] = true;
            break;
          }
      // At most MaxCuts are kept. A block holding 6 cuts yields the first 4.
      var count = System.Math.Min( (int)block.GetFloat( CutCountId ), MaxCuts );
      var mats = count > 0 ? block.GetMatrixArray( CutMtxId ) : null;
      // If the block's array is shorter than its count, the body gets no cuts at all.
      if ( mats == null || mats.Length < count ) return;
      // Always MaxCuts long, so the matrix array passed to the shader has a fixed size. Entries
      // past count stay zero.
      var cutMtx = new Matrix4x4[ MaxCuts ];
      for ( var index = 0; index < count; index++ ) cutMtx[ index ] = mats[ index ];
      body.CutMtx = cutMtx;
      body.CutInverts = block.GetVector( CutInvertsId );
      body.CutCount = count;
    }
  }

  [HarmonyPatch( typeof( UI_Apply ), "OnRenderImage" )]
  internal static class OutlineOverFramePatch
  {
    static void Prefix( UI_Apply __instance, RenderTexture src )
    {
      // Errors are caught and logged once so they do not escape into the game's OnRenderImage.
      try
      {
        OutlineDraw.LayOver( __instance.Pointer, src );
      }
      catch ( Exception error )
      {
        Plugin.Logger.ErrorOnce( "visual-outline-could-not-be-laid-over", "The outline could not be laid over the frame: " + error );
      }
    }
  }
}
