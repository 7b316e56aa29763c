/*
 * Plays named command sets from GalleryRepository through a FunscriptPlayer, and remembers which
 * set and speed are active so that later speed changes and stops apply only to that set. Play and
 * PlayLoop look up the set, using game "default" when none is given, record it and send it once or
 * looping. ChangeSpeed and Stop compare the given name with the recorded one before they act.
 */
using System.Collections.Generic;
using System.Diagnostics;
using FunscriptIntegrationService.Connector.Exceptions;
using FunscriptIntegrationService.Connector.Shared;

namespace FunscriptIntegrationService.Players.Gallery
{
    public class GalleryPlayer
    {
        private FunscriptPlayer _player;
        private GalleryRepository _galleryRepository;

        private string _currentGallery;
        private double _currentSpeed;

        private Dictionary<CommandType, List<Command>> _gallery;

        public GalleryPlayer(FunscriptPlayer funscriptPlayer)
        {
            this._player = funscriptPlayer;
            this._galleryRepository = GalleryRepository.GetInstance();
            // Scripts are loaded from "scripts" when the player is built, and the lookups in Play
            // and PlayLoop rely on that load.
            this._galleryRepository.LoadScripts("scripts");
        }
        public void Play(string galleryName, double speed)
        {
            this.Play("default", galleryName, speed);
        }

        public void Play(string gameName, string galleryName, double speed)
        {
            _currentGallery = galleryName;
            _currentSpeed = speed;
            _gallery = _galleryRepository.Get(gameName, galleryName);

            // On a null lookup nothing is sent, though the name and speed set above stay recorded.
            if (_gallery == null) return;

            try
            {
                _player.SendCommand(_gallery, speed, false);
            }
            catch (ConnectorException ex)
            {
                // Connector failures are only printed to debug output and not rethrown, so callers
                // can't tell that the send failed.
                Debug.Print(ex.Message);
            }
        }

        public void PlayLoop(string galleryName, double speed)
        {
            this.PlayLoop("default", galleryName, speed);
        }
        public void PlayLoop(string gameName, string galleryName, double speed)
        {
            _currentGallery = galleryName;
            _currentSpeed = speed;
            _gallery = _galleryRepository.Get(gameName, galleryName);

            if (_gallery == null) return;

            try
            {
                // Passing true asks the player to loop, where Play passes false.
                _player.SendCommand(_gallery, speed, true);
            }
            catch (ConnectorException ex)
            {
                Debug.Print(ex.Message);
            }
        }

        public void ChangeSpeed(string galleryName, double speed)
        {
            // With "a" playing at 1.0, ChangeSpeed("b", 2.0) and ChangeSpeed("a", 1.0) do nothing,
            // while ChangeSpeed("a", 2.0) updates the player.
            if (_currentGallery != galleryName || _currentSpeed == speed) return;

            _player.UpdateScriptSpeed(speed);
            _currentSpeed = speed;
        }

        public bool Stop(string galleryName = null)
        {
            // A null name stops whatever is playing; a non-null name that doesn't match returns
            // false and leaves playback running.
            if (galleryName != null && !galleryName.Equals(_currentGallery)) return false;

            _gallery = null;
            _currentGallery = null;
            _currentSpeed = 0;
            _player.Stop();

            return true;
        }
    }
}
