using System.Collections.Generic;

namespace Star.LauncherCore.Setting {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed class GameSetting : global::System.Configuration.ApplicationSettingsBase {
        
        public GameSetting() { }
        public GameSetting(string gameId): base(gameId) { }

        /// <summary>
        /// 根据gameID获得GameSetting，如果没有则创建一个
        /// </summary>
        public static GameSetting GetSetting(string gameId)
        {
            if (s_settings.TryGetValue(gameId, out GameSetting setting))
            {
                return setting;
            }

            GameSetting gamesetting = ((GameSetting)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new GameSetting(gameId))));
            gamesetting.id = gameId;
            s_settings[gameId] = gamesetting;
            return gamesetting;
        }

        public EGameState gameState
        {
            get 
            { 
                return ((EGameState)state);
            }
            set
            {
                state = (byte)value;
            }
        }

        public static GameSetting Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
		public string id {
            get {
                return ((string)(this["id"]));
            }
            set {
                this["id"] = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string version {
            get {
                return ((string)(this["version"]));
            }
            set {
                this["version"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public byte state {
            get {
                return ((byte)(this["state"]));
            }
            set {
                this["state"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public float progress {
            get {
                return ((float)(this["progress"]));
            }
            set {
                this["progress"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string exePath {
            get {
                return ((string)(this["exePath"]));
            }
            set {
                this["exePath"] = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string saveFolder {
            get {
                return ((string)(this["saveFolder"]));
            }
            set {
                this["saveFolder"] = value;
            }
        }

        private static Dictionary<string, GameSetting> s_settings = new Dictionary<string, GameSetting>();

        private static GameSetting defaultInstance = ((GameSetting)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new GameSetting())));
    }
}
