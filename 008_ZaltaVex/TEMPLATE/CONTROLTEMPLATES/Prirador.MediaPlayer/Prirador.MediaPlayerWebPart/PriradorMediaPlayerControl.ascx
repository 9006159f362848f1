<%@ Control Language="C#" Inherits="Prirador.MediaPlayer.MediaPlayer.PriradorMediaPlayerControl, Prirador.MediaPlayer" %>
<%-- Plainest form: jPlayer's video playlist markup; the code-behind writes the jPlayerPlaylist start-up script. --%>
<div id="jplayerContainer" runat="server" class="jp-video">
  <div class="jp-type-playlist">
    <div id="jpPlayer" runat="server" class="jp-jplayer"></div>
    <div class="jp-gui">
      <div class="jp-video-play"><button class="jp-video-play-icon" type="button">play</button></div>
      <div class="jp-interface">
        <div class="jp-progress"><div class="jp-seek-bar"><div class="jp-play-bar"></div></div></div>
        <div class="jp-current-time">&nbsp;</div><div class="jp-duration">&nbsp;</div>
        <div class="jp-controls-holder">
          <div class="jp-controls">
            <button class="jp-previous" type="button">previous</button><button class="jp-play" type="button">play</button>
            <button class="jp-next" type="button">next</button><button class="jp-stop" type="button">stop</button>
          </div>
          <div class="jp-volume-controls">
            <button class="jp-mute" type="button">mute</button><button class="jp-volume-max" type="button">max volume</button>
            <div class="jp-volume-bar"><div class="jp-volume-bar-value"></div></div>
          </div>
          <div class="jp-toggles"><button class="jp-full-screen" type="button">full screen</button></div>
        </div>
        <div class="jp-details"><div class="jp-title">&nbsp;</div></div>
      </div>
    </div>
    <div class="jp-playlist"><ul><li>&nbsp;</li></ul></div>
    <div class="jp-no-solution">To play the media you need a recent browser or the Flash plugin.</div>
  </div>
</div>
