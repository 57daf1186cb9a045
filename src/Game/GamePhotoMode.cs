/*
 * Runs a photo mode. Opening it freezes play through a title world hold or a guest hold plus the
 * stated pause, hides visible canvas layers, and builds a filter layer and a 3D-rendered control
 * panel. Each frame, _Process consumes the static request flags, turns held keys, pad and touch
 * input into an action bitmask, and uses its rising edges and an auto-repeat timer to drive
 * settings, help, capture and close. It then moves the camera. Close restores the camera, layers,
 * holds and mouse mode, and bumps a generation counter so an async capture still in flight can
 * tell that its session ended.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldelix.Core;
using Peldelix.Fx;
using Peldelix.Host;
using Peldelix.Mods;
using Peldelix.Ui;

namespace Peldelix.Game;

public partial class GamePhotoMode : Node {
	/// <summary>
	/// Set by the static Request/Show calls and consumed by _Process; while inactive,
	/// _showRequested is cleared each frame.
	/// </summary>
	private static bool _openRequested;
	private static bool _showRequested;
	/// <summary>
	/// Look rotation in radians gathered from touch drags, applied and zeroed in ApplyTouchLook.
	/// </summary>
	private static Vector2 _touchLook;
	private static bool _backRequested;
	/// <summary>
	/// Single-bit flags making up the action mask built by ReadActions; each button owns one bit.
	/// </summary>
	private const uint ControlsButton = 4096u;
	private const uint ConfirmButton=1u;
	private const uint CancelButton=2u;
	private const uint ResetButton=4u;
	private const uint HideButton=8u;
	private const uint UpButton=16u;
	private const uint DownButton=32u;
	private const uint LeftButton=64u;
	private const uint RightButton=128u;
	private const uint TabLeftButton=256u;
	private const uint TabRightButton=512u;
	private const uint GearLeftButton=1024u;
	private const uint GearRightButton=2048u;
	/// <summary>
	/// Navigation and adjustment buttons that auto-repeat while held.
	/// </summary>
	private const uint RepeatButtons=UpButton|DownButton|LeftButton|RightButton|TabLeftButton|TabRightButton|GearLeftButton|GearRightButton;
	public const string KeepLayerGroup="photo_mode_keep";
	public static bool Active { get; private set; }
	public static bool PanelShown { get; private set; }
	public static Rect2? PanelRect { get; private set; }
	/// <summary>
	/// The stick-click toggles only count while ModWheel.TopTaken is false.
	/// </summary>
	public static bool PadComboOpens=>!ModWheel.TopTaken;
	public static bool Capturing { get; private set; }
	public Action<bool> HoldGuest { get; set; }
	public static void RequestOpen()=>_openRequested=true;
	public static void RequestBack()=>_backRequested=true;
	public static void ShowPanel()=>_showRequested=true;
	/// <summary>
	/// A drag of one full screen width at sensitivity 1 adds 200 degrees (about 3.49 rad) of yaw,
	/// with the sign flipped when InvertCameraX is set; a full screen height adds 120 degrees of
	/// pitch.
	/// </summary>
	public static void PostTouchLook(Vector2 screens,float sensitivity)=>_touchLook+=new Vector2(Mathf.DegToRad(200f)*(GameInput.InvertCameraX?-1f:1f),Mathf.DegToRad(120f))*screens*sensitivity;
	public static Rect2 PanelRectFor(Vector2 size,bool help) {
		// Below an aspect of 0.6944444 (500/720), the unit comes from width over 500, otherwise
		// from height over 720. At 1280x720 the unit is 1, so the panel is (20,64,460,592), or
		// (410,168,460,384) centred when help is shown.
		float unit=size.X/Math.Max(size.Y,1f)<0.6944444f?size.X/500f:size.Y/720f;
		float height=help?384f:592f;
		return new(help?(size.X-460f*unit)/2f:20f*unit,(size.Y-height*unit)/2f,460f*unit,height*unit);
	}
	private void StatePanel() {
		// The panel counts as shown only while active, not capturing, and with visible, built
		// controls.
		PanelShown=Active&&!_capturing&&_controls?.Visible==true&&_nativeControls!=null;
		PanelRect=PanelShown?PanelRectFor(GetViewport().GetVisibleRect().Size,_nativeControls.HelpOpen):null;
	}
	private void ShowRequestedPanel() {
		if(!_showRequested)return;
		_showRequested=false;
		// A show request while help is open closes help instead of toggling the controls.
		if(_nativeControls?.HelpOpen==true){SetHelpOpen(false);return;}
		if(_controls is {Visible:false})ToggleControls();
	}
	private void ApplyTouchLook() {
		_yaw-=_touchLook.X;
		// Pitch stays within ±1.55 rad, just short of straight up or down.
		_pitch=Math.Clamp(_pitch-_touchLook.Y,-1.55f,1.55f);
		_touchLook=Vector2.Zero;
	}
	private static (float MoveX,float MoveZ,float MoveY) TouchMove() {
		GameInput.TouchHold touch=GameInput.Touch;
		// Sticks are scaled by 32767 and triggers by 255, and Y is negated. The middle value comes
		// from the triggers and fills the same request slot as the pad triggers and Q/E.
		return (touch.LeftX/32767f,((float)touch.RightTrigger-(float)touch.LeftTrigger)/255f,-touch.LeftY/32767f);
	}
	/// <summary>
	/// Maps the low four touch button bits onto the D-pad action bits, so touch arrows share
	/// navigation and auto-repeat.
	/// </summary>
	internal static uint TouchDPad() {
		uint buttons=GameInput.Touch.Buttons;
		uint dpad=0;
		if((buttons&1)!=0)dpad|=UpButton;
		if((buttons&2)!=0)dpad|=DownButton;
		if((buttons&4)!=0)dpad|=LeftButton;
		if((buttons&8)!=0)dpad|=RightButton;
		return dpad;
	}
	/// <summary>
	/// Gives the keyboard label for a pad button name, or null for any name not listed.
	/// </summary>
	public static string KeyLabel(string button)=>button switch {
		"A"=>"Enter",
		"B"=>"Esc",
		"X"=>"R",
		"Y"=>"H",
		"LB"=>"PgUp",
		"RB"=>"PgDn",
		"LT"=>"Q",
		"RT"=>"E",
		"LS"=>"WASD",
		"RS"=>"RMB",
		"DPad"=>"Arrows",
		"Start"=>"F11",
		"Back"=>"C",
		_=>null
	};
	/// <summary>
	/// Returns null when opening is allowed; every refusal returns the same text.
	/// </summary>
	public static string OpenRefusal() {
		if(!Engine_TitleGame.Active.WorldInteractionAllowed)return "not now";
		if(!GameInput.Playing||GameDevMenu.WindowOpen||GameDevMenu.KeyboardCaptured)return "not now";
		return null;
	}
	/// <summary>
	/// Indexed settings as used here: [1] sets the FOV, [2] is passed to the free camera in
	/// degrees, [3] is the move speed and [4]..[7] feed the shader. Adjust(0) is driven by the tab
	/// buttons and Adjust(2) by the gear buttons.
	/// </summary>
	private readonly Engine_PhotoMode _settings=new();
	/// <summary>
	/// Layers hidden by HideLayers; Close shows again those that are still valid.
	/// </summary>
	private readonly List<CanvasLayer> _hiddenLayers=[];
	private GameSession _session;
	private GameGuestHold _hold;
	private bool _titleHolds;
	private Camera3D _camera;
	private Transform3D _originalTransform;
	private float _originalFov;
	private float _yaw;
	private float _pitch;
	private Vector3 _position;
	private Input.MouseModeEnum _mouseMode;
	private CanvasLayer _effects;
	private CanvasLayer _controls;
	private ShaderMaterial _filter;
	private Engine_UiPhotoMode _nativeControls;
	private Camera3D _uiCamera;
	private SubViewportContainer _uiContainer;
	private Vector2 _viewSize;
	private Vector2 _mouseLook;
	private ulong _lastUsec;
	/// <summary>
	/// Action mask from the previous frame. Begin sets it to all ones, so buttons already held when
	/// opening are not rising edges until released.
	/// </summary>
	private uint _held;
	/// <summary>
	/// Seconds until the next auto-repeat step.
	/// </summary>
	private double _repeat;
	private bool _closeRequested;
	private bool _capturing;
	/// <summary>
	/// Incremented by Begin and Close; a capture compares it after awaiting to detect a close or
	/// reopen.
	/// </summary>
	private int _generation;
	public override void _Ready() {
		// A lower priority makes this node process before default-priority nodes.
		ProcessPriority=-100;
		_lastUsec=Time.GetTicksUsec();
	}
	public override void _Process(double delta) {
		ulong now=Time.GetTicksUsec();
		// Elapsed time is measured from the clock and capped at 0.05 s, so a long stall cannot
		// throw the camera far.
		float seconds=Math.Min((now-_lastUsec)/1000000f,.05f);
		_lastUsec=now;
		bool focus=GetWindow().HasFocus();
		int pad=GameInput.JoypadForPad(0);
		bool keyToggle=focus&&GameInput.PhotoModeKeyHeld;
		bool padToggle=focus&&Pad(pad,JoyButton.LeftStick);
		bool padTriggerToggle=focus&&Pad(pad,JoyButton.RightStick);
		bool toggle=_settings.TogglePressed(keyToggle,PadComboOpens&&padToggle,PadComboOpens&&padTriggerToggle);
		bool openRequested=_openRequested;
		_openRequested=false;
		if(!Active) {
			_showRequested=false;
			_touchLook=Vector2.Zero;
			if(toggle|openRequested) {
				string refusal=OpenRefusal();
				// Only explicit RequestOpen calls log the refusal; a refused toggle stays silent.
				if(refusal!=null) {if(openRequested)GD.Print("[photo-mode] refused: "+refusal);}
				else Open();
			}
			return;
		}
		// Closes when the guest or session is gone, the host is not in game, or the camera was
		// freed.
		if((HoldGuest==null&&(_session==null||!GodotObject.IsInstanceValid(_session)))||!HostBridge.IsInGame||_camera==null||!GodotObject.IsInstanceValid(_camera)) {Close();return;}
		if(toggle)_closeRequested=true;
		uint pressed=focus?ReadActions(pad):0;
		uint justPressed=pressed&~_held;
		_held=pressed;
		if((justPressed&CancelButton)!=0&&_nativeControls?.HelpOpen!=true)_closeRequested=true;
		if(_closeRequested) {
			// Closing waits until no toggle input or action button is held and no capture is
			// running.
			if(!keyToggle&&!padToggle&&!padTriggerToggle&&pressed==0&&!_capturing)Close();
			return;
		}
		// Without focus the mouse is released, pending look is dropped and nothing else runs.
		if(!focus) {Input.MouseMode=Input.MouseModeEnum.Visible;_mouseLook=Vector2.Zero;return;}
		_nativeControls?.RefreshDevice();
		Engine_UiKeyGlyphs.Update();
		ResizeControls();
		ShowRequestedPanel();
		StatePanel();
		// While help is open, it takes the whole frame and no camera movement happens.
		if(HandleHelpActions(justPressed))return;
		if((justPressed&ConfirmButton)!=0)_=Capture();
		if((justPressed&ResetButton)!=0)ResetView();
		if((justPressed&HideButton)!=0)ToggleControls();
		uint repeating=pressed&RepeatButtons;
		_repeat-=seconds;
		// A fresh press acts at once and then waits 0.32 s, after which a held button steps every
		// 0.1 s. Holding Down selects the next row at 0 s, 0.32 s, 0.42 s and so on.
		if((justPressed&RepeatButtons)!=0
			||(repeating!=0&&_repeat<=0)) {
			if((repeating&UpButton)!=0)_settings.Select(-1);
			if((repeating&DownButton)!=0)_settings.Select(1);
			if((repeating&LeftButton)!=0)_settings.Adjust(_settings.Selected,-1);
			if((repeating&RightButton)!=0)_settings.Adjust(_settings.Selected,1);
			if((repeating&TabLeftButton)!=0)_settings.Adjust(0,-1);
			if((repeating&TabRightButton)!=0)_settings.Adjust(0,1);
			if((repeating&GearLeftButton)!=0)_settings.Adjust(2,-1);
			if((repeating&GearRightButton)!=0)_settings.Adjust(2,1);
			_repeat=(justPressed&RepeatButtons)!=0?.32:.1;
			RefreshSettings();
		}
		MoveCamera(pad,seconds,padToggle);
	}
	private bool HandleHelpActions(uint pressed) {
		if(_nativeControls?.HelpOpen==true) {
			if((pressed&(ControlsButton|CancelButton|ConfirmButton))!=0)SetHelpOpen(false);
			Input.MouseMode=Input.MouseModeEnum.Visible;
			_mouseLook=Vector2.Zero;
			return true;
		}
		if((pressed&ControlsButton)==0||_capturing)return false;
		SetHelpOpen(true);
		return true;
	}
	private void SetHelpOpen(bool open) {
		if(_nativeControls==null||_controls==null||_capturing)return;
		_controls.Visible=true;
		_nativeControls.SetHelpOpen(open);
		StatePanel();
		_mouseLook=Vector2.Zero;
		_repeat=.32;
		Input.MouseMode=Input.MouseModeEnum.Visible;
	}
	private void MoveCamera(int pad,float seconds,bool fast) {
		// Holding the right mouse button captures the mouse for looking; releasing it shows the
		// cursor again.
		Input.MouseModeEnum mode=Input.IsMouseButtonPressed(MouseButton.Right)?Input.MouseModeEnum.Captured:Input.MouseModeEnum.Visible;
		if(Input.MouseMode!=mode)Input.MouseMode=mode;
		Vector2 axis=new(Axis(pad,JoyAxis.RightX),Axis(pad,JoyAxis.RightY));
		ApplyTouchLook();
		(float touchX,float touchZ,float touchY)=TouchMove();
		Vector3 request=new(
			Axis(pad,JoyAxis.LeftX)+KeyAxis(Key.A,Key.D)+touchX,
			Trigger(pad,JoyAxis.TriggerRight)-Trigger(pad,JoyAxis.TriggerLeft)+KeyAxis(Key.Q,Key.E)+touchZ,
			Axis(pad,JoyAxis.LeftY)+KeyAxis(Key.W,Key.S)+touchY);
		// With settings[3] at 4, Shift or a left-stick click gives 12 and Ctrl gives 0.8; Shift
		// wins when both are held.
		float speed=_settings[3]*(Held(Key.Shift)||fast?3:Held(Key.Ctrl)?.2f:1);
		// Step updates position, yaw and pitch through the refs, so they carry across frames.
		_camera.GlobalTransform=Engine_FreeCamera.Step(ref _position,ref _yaw,ref _pitch,request,axis,_mouseLook,seconds,speed,Mathf.DegToRad(_settings[2]));
		_mouseLook=Vector2.Zero;
	}
	public bool Open() {
		if(Active)return false;
		GameSession session=HoldGuest==null?GameSession.Current:null;
		// The checks run in order, and the first failing one is reported.
		string reason=HoldGuest==null&&session==null?"no game session":session!=null&&session.Paused?"the game is paused":GetViewport().GetCamera3D()==null?"no camera":!HostBridge.IsInGame?"not in a game":null;
		if(reason!=null) {GD.Print("[photo-mode] cannot open: "+reason);return false;}
		return Begin(session,GetViewport().GetCamera3D());
	}
	private bool Begin(GameSession session,Camera3D camera) {
		// Original camera state and mouse mode are saved, and Active is set before the try, so
		// Close in the catch can restore everything.
		_session=session;_camera=camera;_originalTransform=camera.GlobalTransform;_originalFov=camera.Fov;_mouseMode=Input.MouseMode;_closeRequested=false;_held=uint.MaxValue;_repeat=0;_generation++;Active=true;
		try {
			// ReleaseForPhotoMode is also called on close, and both calls depend on an ABI version
			// being available.
			if(HostBridge.TryGetAbiVersion()!=null)GameInput.ReleaseForPhotoMode();
			_titleHolds=Engine_TitleGame.Active.HoldWorld(true);
			// When the title holds the world, no guest hold is taken; a null guest hold aborts the
			// open.
			if(!_titleHolds)_hold=GameGuestHold.Take(HoldGuest,session)??throw new InvalidOperationException("no game session");
			Engine_StatedPause.HostHold=true;HideLayers(GetTree().Root);BuildControls();ResetView();Input.MouseMode=Input.MouseModeEnum.Visible;return true;
		}catch(Exception exception) {Close();GD.PushError("[photo-mode] "+exception.Message);return false;}
	}
	private void HideLayers(Node node) {
		// Walks the whole tree from the root, skipping this node's own subtree, displacement nodes
		// and anything in the keep group along with their children.
		if(node==this||node is Engine_FxDisplacement||node.IsInGroup(KeepLayerGroup))return;
		if(node is CanvasLayer layer&&layer.Visible){_hiddenLayers.Add(layer);layer.Visible=false;}
		foreach(Node child in node.GetChildren(false))HideLayers(child);
	}
	public void Close() {
		if(!Active)return;
		// Invalidates any capture still awaiting frames.
		_generation++;
		if(_camera!=null&&GodotObject.IsInstanceValid(_camera)) {_camera.GlobalTransform=_originalTransform;_camera.Fov=_originalFov;}
		if(_effects!=null) {_effects.Visible=false;_effects.QueueFree();}
		if(_controls!=null) {_controls.Visible=false;_controls.QueueFree();}
		_effects=null;_controls=null;_filter=null;_nativeControls=null;_uiCamera=null;_uiContainer=null;
		// Layers freed while hidden are skipped.
		foreach(CanvasLayer layer in _hiddenLayers)if(GodotObject.IsInstanceValid(layer))layer.Visible=true;
		_hiddenLayers.Clear();Engine_StatedPause.HostHold=false;_hold?.Release();_hold=null;
		if(_titleHolds) {_titleHolds=false;Engine_TitleGame.Active.HoldWorld(false);}
		Input.MouseMode=_mouseMode;if(HostBridge.TryGetAbiVersion()!=null)GameInput.ReleaseForPhotoMode();_session=null;_camera=null;_mouseLook=Vector2.Zero;
		_capturing=false;Capturing=false;Active=false;StatePanel();_touchLook=Vector2.Zero;Engine_UiKeyGlyphs.Update();
	}
	public override void _ExitTree()=>Close();
	public override void _Input(InputEvent input) {
		if(!Active)return;
		// Mouse events with device -1 come from touch emulation and do not switch to
		// keyboard/mouse. Motion must exceed 2 pixels (squared length over 4) to count.
		bool keyboardMouse=!(input is InputEventMouse&&input.Device==-1)
			&&(input is InputEventKey{Pressed:true}||input is InputEventMouseButton{Pressed:true}||input is InputEventMouseMotion{Relative:var mouseDelta}&&mouseDelta.LengthSquared()>4);
		if(keyboardMouse)Engine_UiInputMode.KeyboardMouse=true;
		else if(input is InputEventJoypadButton{Pressed:true}||input is InputEventJoypadMotion{AxisValue:var axisValue}&&Math.Abs(axisValue)>.5f)Engine_UiInputMode.KeyboardMouse=false;
		if(input is InputEventMouseButton{Pressed:true,ButtonIndex:MouseButton.Left}&&_controls is {Visible:true}&&_nativeControls!=null&&_uiCamera!=null&&!_capturing) {
			// With the orthographic UI camera, the ray origin is the clicked world point;
			// subtracting the controls' position gives panel-local coordinates.
			Vector3 world=_uiCamera.ProjectRayOrigin(((InputEventMouse)input).Position)-_nativeControls.Position;
			int action=_nativeControls.ActionAt(new(world.X,world.Y));
			// Actions 0..15 come in pairs per setting: even values decrease and odd values
			// increase. Action 5 raises setting 2.
			if(action is>=0 and<16)Adjust(action/2,action%2==0?-1:1);
			else if(action==16)_=Capture();
			else if(action==17)ResetView();
			else if(action==18)ToggleControls();
			else if(action==19)_closeRequested=true;
			else if(action==20)SetHelpOpen(true);
			else if(action==21)SetHelpOpen(false);
			GetViewport().SetInputAsHandled();
		}
		if(_nativeControls?.HelpOpen==true) {
			// While help is open, all input except touch is consumed.
			if(input is not InputEventScreenTouch and not InputEventScreenDrag)GetViewport().SetInputAsHandled();
			return;
		}
		if(input is InputEventMouseMotion motion&&Input.MouseMode==Input.MouseModeEnum.Captured) {
			_mouseLook+=motion.Relative;
			GetViewport().SetInputAsHandled();
		} else if(input is InputEventMouseButton{Pressed:true}button&&(button.ButtonIndex==MouseButton.WheelDown||button.ButtonIndex==MouseButton.WheelUp)) {
			// Wheel up lowers setting 1, which is applied as the camera FOV.
			_settings.Adjust(1,button.ButtonIndex==MouseButton.WheelUp?-1:1);
			RefreshSettings();
			GetViewport().SetInputAsHandled();
		} else if(input is InputEventKey||input is InputEventJoypadButton||input is InputEventJoypadMotion)
			GetViewport().SetInputAsHandled();
	}
	private void ResetView() {
		_settings.Reset(_originalFov);
		// YXZ order yields yaw on Y and pitch on X, matching how the free camera rebuilds the
		// view.
		_position=_originalTransform.Origin;Vector3 euler=_originalTransform.Basis.GetEuler(EulerOrder.Yxz);_yaw=euler.Y;_pitch=euler.X;_mouseLook=Vector2.Zero;
		if(_camera!=null)_camera.GlobalTransform=_originalTransform;
		RefreshSettings();
	}
	private static IGameTitleUi FindTitleUi(Node window)
	{
		if(window==null)return null;
		foreach(Node child in window.GetChildren(false))
			if(child is IGameTitleUi title)return title;
		return null;
	}
	private void BuildControls() {
		// Opening fails with an exception if no sibling title UI supplies a photo mode theme.
		Engine_UiTheme theme=FindTitleUi(_session?.GetParent()??GetParent())?.PhotoModeTheme??throw new InvalidOperationException("The title's Photo Mode UI is not ready.");
		// The filter layer sits at 120 and the controls at 121, so the controls draw above the
		// filtered image.
		_effects=new(){Name="PhotoFilter",Layer=120};
		AddChild(_effects);
		_filter=new(){Shader=GD.Load<Shader>("res://src/Engine/material/photo_mode.gdshader")};
		ColorRect rect=new(){Material=_filter,MouseFilter=Control.MouseFilterEnum.Ignore};
		rect.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		_effects.AddChild(rect);
		_controls=new(){Name="PhotoControls",Layer=121};
		AddChild(_controls);
		_uiContainer=new(){Stretch=true,MouseFilter=Control.MouseFilterEnum.Ignore};
		_controls.AddChild(_uiContainer);
		// The controls render in their own 3D world with a transparent background, composited over
		// the game.
		SubViewport world=new(){OwnWorld3D=true,TransparentBg=true,GuiDisableInput=true,RenderTargetUpdateMode=SubViewport.UpdateMode.Always};
		_uiContainer.AddChild(world);
		// The camera sits at z 20000 with far 40000, so content around z 0 is inside the view
		// volume.
		_uiCamera=new(){Projection=Camera3D.ProjectionType.Orthogonal,Position=new(0,0,20000),Far=40000,Current=true};
		world.AddChild(_uiCamera);
		_nativeControls=new(){Name="NativePhotoControls"};
		world.AddChild(_nativeControls);
		_nativeControls.Build(theme);
		Engine_UiKeyGlyphs.Update();
		// Zeroing the cached size forces the first layout.
		_viewSize=Vector2.Zero;ResizeControls();
	}
	private void ResizeControls() {
		Vector2 next=GetViewport().GetVisibleRect().Size;
		if(next==_viewSize||_uiContainer==null||_uiCamera==null||_nativeControls==null)return;
		_viewSize=next;_uiContainer.Size=next;
		float aspect=next.X/Math.Max(next.Y,1);
		// Below aspect 0.6944444, the camera keeps width at 500 units and layout height is 500;
		// otherwise it keeps height at 720 and passes 720 times the aspect, which is 1280 at
		// 1920x1080.
		bool wide=aspect<0.6944444f;
		_uiCamera.KeepAspect=wide?Camera3D.KeepAspectEnum.Width:Camera3D.KeepAspectEnum.Height;
		_uiCamera.Size=wide?500.0f:720;
		float height=wide?500.0f:720*aspect;
		_nativeControls.Layout(height);
	}
	private void Adjust(int setting,int direction) {_settings.Adjust(setting,direction);RefreshSettings();}
	private void RefreshSettings() {
		// Does nothing until the controls and camera exist.
		if(_filter==null||_camera==null)return;
		_camera.Fov=_settings[1];
		_filter.SetShaderParameter("preset",_settings.Filter);
		_filter.SetShaderParameter("exposure",_settings[4]);
		_filter.SetShaderParameter("contrast",_settings[5]);
		_filter.SetShaderParameter("saturation",_settings[6]);
		_filter.SetShaderParameter("vignette",_settings[7]);
		_nativeControls?.ShowSettings(_settings);
	}
	/// <summary>
	/// Hiding is blocked while capturing or while help is open.
	/// </summary>
	private void ToggleControls() {if(_controls!=null&&!_capturing&&_nativeControls?.HelpOpen!=true)_controls.Visible=!_controls.Visible;StatePanel();}
	private async Task Capture() {
		if(!Active||_capturing||_controls==null||_nativeControls?.HelpOpen==true)return;
		// Saves the controls' visibility so it can be restored after the shot.
		_capturing=true;Capturing=true;StatePanel();int generation=_generation;bool visible=_controls.Visible;_controls.Visible=false;
		try {
			// Wait two drawn frames so the hidden controls are gone from the image.
			await ToSignal(RenderingServer.Singleton,RenderingServer.SignalName.FramePostDraw);
			await ToSignal(RenderingServer.Singleton,RenderingServer.SignalName.FramePostDraw);
			// Stops if photo mode closed or was reopened during the wait.
			if(!Active||generation!=_generation)return;
			string root=OS.GetSystemDir(OS.SystemDir.Pictures);
			// Falls back to the user data folder when no pictures folder is reported.
			if(string.IsNullOrWhiteSpace(root))root=OS.GetUserDataDir();
			string folder=Path.Combine(root,"Peldelix");Directory.CreateDirectory(folder);
			// Name combines the title folder, a millisecond local timestamp and six hex characters
			// of a new GUID.
			string path=Path.Combine(folder,$"{Engine_Title.Active.Folder}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}_{Guid.NewGuid().ToString("N").Substring(0,6)}.png");
			using Image image=GetViewport().GetTexture().GetImage();
			// Float formats and HDR 2D hold linear values, so after converting to 8-bit they are
			// mapped to sRGB.
			bool linear=GetViewport().UseHdr2D||image.GetFormat()is Image.Format.Rgbaf or Image.Format.Rgbah;
			image.Convert(Image.Format.Rgba8);
			if(linear)image.LinearToSrgb();
			byte[] bytes=image.SavePngToBuffer();
			if(bytes.Length==0)throw new IOException("PNG could not be encoded.");
			File.WriteAllBytes(path,bytes);
			_nativeControls?.SetStatus("Photo saved");
			GD.Print("[photo-mode] "+path);
		}catch(Exception exception){if(Active&&generation==_generation)_nativeControls?.SetStatus("Photo could not be saved");GD.PushWarning("[photo-mode] "+exception.Message);}
		finally {
			// Restores visibility and clears the flag only for the same session; otherwise Close
			// has already cleared them.
			if(Active&&generation==_generation&&_controls!=null){_controls.Visible=visible;_capturing=false;}
			// Mirrors the private flag into the public one either way.
			Capturing=_capturing;
			StatePanel();
		}
	}
	private static bool Held(Key key)=>Input.IsPhysicalKeyPressed(key);
	private static float KeyAxis(Key negative,Key positive)=>(Held(positive)?1:0)-(Held(negative)?1:0);
	private static bool Pad(int pad,JoyButton button)=>pad>=0&&Input.IsJoyButtonPressed(pad,button);
	private static float Trigger(int pad,JoyAxis axis)=>pad<0?0:Math.Max(0,Input.GetJoyAxis(pad,axis));
	private static float Axis(int pad,JoyAxis axis) {
		float value=pad>=0?Input.GetJoyAxis(pad,axis):0;
		// Dead zone of 0.18, with the rest rescaled to 0..1. A raw 0.59 becomes (0.59-0.18)/0.82 =
		// 0.5.
		return Math.Abs(value)<=.18f?0:Math.Sign(value)*(Math.Abs(value)-.18f)/.82f;
	}
	private static uint ReadActions(int pad) {
		uint actions=0;
		if(Held(Key.Enter)||Pad(pad,JoyButton.A))actions|=ConfirmButton;
		// A back request is consumed only when this runs, which needs window focus.
		if(Held(Key.Escape)||Pad(pad,JoyButton.B)||_backRequested)actions|=CancelButton;
		_backRequested=false;
		if(Held(Key.R)||Pad(pad,JoyButton.X))actions|=ResetButton;
		if(Held(Key.H)||Pad(pad,JoyButton.Y))actions|=HideButton;
		if(Held(Key.Up)||Pad(pad,JoyButton.DpadUp))actions|=UpButton;
		if(Held(Key.Down)||Pad(pad,JoyButton.DpadDown))actions|=DownButton;
		if(Held(Key.Left)||Pad(pad,JoyButton.DpadLeft))actions|=LeftButton;
		if(Held(Key.Right)||Pad(pad,JoyButton.DpadRight))actions|=RightButton;
		if(Held(Key.Pageup)||Pad(pad,JoyButton.LeftShoulder))actions|=TabLeftButton;
		if(Held(Key.Pagedown)||Pad(pad,JoyButton.RightShoulder))actions|=TabRightButton;
		// The gear buttons have keyboard keys only.
		if(Held(Key.Bracketleft))actions|=GearLeftButton;
		if(Held(Key.Bracketright))actions|=GearRightButton;
		if(Held(Key.C)||Pad(pad,JoyButton.Back))actions|=ControlsButton;
		// Touch D-pad bits are merged even when no pad is connected.
		return actions|TouchDPad();
	}
}
