namespace Prirador.Sharepoint.Activities.Net.OnlineTranslators.Bing
{

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public class LanguageServiceClient : System.ServiceModel.ClientBase<LanguageService>, LanguageService
    {

        private BeginOperationDelegate onBeginAddTranslationDelegate;

        private EndOperationDelegate onEndAddTranslationDelegate;

        private System.Threading.SendOrPostCallback onAddTranslationCompletedDelegate;

        private BeginOperationDelegate onBeginBreakSentencesDelegate;

        private EndOperationDelegate onEndBreakSentencesDelegate;

        private System.Threading.SendOrPostCallback onBreakSentencesCompletedDelegate;

        private BeginOperationDelegate onBeginDetectDelegate;

        private EndOperationDelegate onEndDetectDelegate;

        private System.Threading.SendOrPostCallback onDetectCompletedDelegate;

        private BeginOperationDelegate onBeginDetectArrayDelegate;

        private EndOperationDelegate onEndDetectArrayDelegate;

        private System.Threading.SendOrPostCallback onDetectArrayCompletedDelegate;

        private BeginOperationDelegate onBeginGetAppIdTokenDelegate;

        private EndOperationDelegate onEndGetAppIdTokenDelegate;

        private System.Threading.SendOrPostCallback onGetAppIdTokenCompletedDelegate;

        private BeginOperationDelegate onBeginGetLanguageNamesDelegate;

        private EndOperationDelegate onEndGetLanguageNamesDelegate;

        private System.Threading.SendOrPostCallback onGetLanguageNamesCompletedDelegate;

        private BeginOperationDelegate onBeginGetLanguagesForSpeakDelegate;

        private EndOperationDelegate onEndGetLanguagesForSpeakDelegate;

        private System.Threading.SendOrPostCallback onGetLanguagesForSpeakCompletedDelegate;

        private BeginOperationDelegate onBeginGetLanguagesForTranslateDelegate;

        private EndOperationDelegate onEndGetLanguagesForTranslateDelegate;

        private System.Threading.SendOrPostCallback onGetLanguagesForTranslateCompletedDelegate;

        private BeginOperationDelegate onBeginGetTranslationsDelegate;

        private EndOperationDelegate onEndGetTranslationsDelegate;

        private System.Threading.SendOrPostCallback onGetTranslationsCompletedDelegate;

        private BeginOperationDelegate onBeginTranslateDelegate;

        private EndOperationDelegate onEndTranslateDelegate;

        private System.Threading.SendOrPostCallback onTranslateCompletedDelegate;

        private BeginOperationDelegate onBeginAddTranslationArrayDelegate;

        private EndOperationDelegate onEndAddTranslationArrayDelegate;

        private System.Threading.SendOrPostCallback onAddTranslationArrayCompletedDelegate;

        private BeginOperationDelegate onBeginGetTranslationsArrayDelegate;

        private EndOperationDelegate onEndGetTranslationsArrayDelegate;

        private System.Threading.SendOrPostCallback onGetTranslationsArrayCompletedDelegate;

        private BeginOperationDelegate onBeginSpeakDelegate;

        private EndOperationDelegate onEndSpeakDelegate;

        private System.Threading.SendOrPostCallback onSpeakCompletedDelegate;

        private BeginOperationDelegate onBeginTranslateArrayDelegate;

        private EndOperationDelegate onEndTranslateArrayDelegate;

        private System.Threading.SendOrPostCallback onTranslateArrayCompletedDelegate;

        public LanguageServiceClient()
        {
        }

        public LanguageServiceClient(string endpointConfigurationName)
            : base(endpointConfigurationName)
        {
        }

        public LanguageServiceClient(string endpointConfigurationName, string remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public LanguageServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public LanguageServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddTranslationCompleted;

        public event System.EventHandler<BreakSentencesCompletedEventArgs> BreakSentencesCompleted;

        public event System.EventHandler<DetectCompletedEventArgs> DetectCompleted;

        public event System.EventHandler<DetectArrayCompletedEventArgs> DetectArrayCompleted;

        public event System.EventHandler<GetAppIdTokenCompletedEventArgs> GetAppIdTokenCompleted;

        public event System.EventHandler<GetLanguageNamesCompletedEventArgs> GetLanguageNamesCompleted;

        public event System.EventHandler<GetLanguagesForSpeakCompletedEventArgs> GetLanguagesForSpeakCompleted;

        public event System.EventHandler<GetLanguagesForTranslateCompletedEventArgs> GetLanguagesForTranslateCompleted;

        public event System.EventHandler<GetTranslationsCompletedEventArgs> GetTranslationsCompleted;

        public event System.EventHandler<TranslateCompletedEventArgs> TranslateCompleted;

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddTranslationArrayCompleted;

        public event System.EventHandler<GetTranslationsArrayCompletedEventArgs> GetTranslationsArrayCompleted;

        public event System.EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

        public event System.EventHandler<TranslateArrayCompletedEventArgs> TranslateArrayCompleted;

        public void AddTranslation(string appId, string originalText, string translatedText, string from, string to, int rating, string contentType, string category, string user, string uri)
        {
            base.Channel.AddTranslation(appId, originalText, translatedText, from, to, rating, contentType, category, user, uri);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginAddTranslation(string appId, string originalText, string translatedText, string from, string to, int rating, string contentType, string category, string user, string uri, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginAddTranslation(appId, originalText, translatedText, from, to, rating, contentType, category, user, uri, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndAddTranslation(System.IAsyncResult result)
        {
            base.Channel.EndAddTranslation(result);
        }

        private System.IAsyncResult OnBeginAddTranslation(object[] inValues, System.AsyncCallback callback, object asyncState)
        {
            string appId = ((string)(inValues[0]));
            string originalText = ((string)(inValues[1]));
            string translatedText = ((string)(inValues[2]));
            string from = ((string)(inValues[3]));
            string to = ((string)(inValues[4]));
            int rating = ((int)(inValues[5]));
            string contentType = ((string)(inValues[6]));
            string category = ((string)(inValues[7]));
            string user = ((string)(inValues[8]));
            string uri = ((string)(inValues[9]));
            return this.BeginAddTranslation(appId, originalText, translatedText, from, to, rating, contentType, category, user, uri, callback, asyncState);
        }

        private object[] OnEndAddTranslation(System.IAsyncResult result)
        {
            this.EndAddTranslation(result);
            return null;
        }

        private void OnAddTranslationCompleted(object state)
        {
            if ((this.AddTranslationCompleted != null))
            {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.AddTranslationCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        public void AddTranslationAsync(string appId, string originalText, string translatedText, string from, string to, int rating, string contentType, string category, string user, string uri)
        {
            this.AddTranslationAsync(appId, originalText, translatedText, from, to, rating, contentType, category, user, uri, null);
        }

        public void AddTranslationAsync(string appId, string originalText, string translatedText, string from, string to, int rating, string contentType, string category, string user, string uri, object userState)
        {
            if ((this.onBeginAddTranslationDelegate == null))
            {
                this.onBeginAddTranslationDelegate = new BeginOperationDelegate(this.OnBeginAddTranslation);
            }
            if ((this.onEndAddTranslationDelegate == null))
            {
                this.onEndAddTranslationDelegate = new EndOperationDelegate(this.OnEndAddTranslation);
            }
            if ((this.onAddTranslationCompletedDelegate == null))
            {
                this.onAddTranslationCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddTranslationCompleted);
            }
            base.InvokeAsync(this.onBeginAddTranslationDelegate, new object[] {
                        appId,
                        originalText,
                        translatedText,
                        from,
                        to,
                        rating,
                        contentType,
                        category,
                        user,
                        uri}, this.onEndAddTranslationDelegate, this.onAddTranslationCompletedDelegate, userState);
        }

        public int[] BreakSentences(string appId, string text, string language)
        {
            return base.Channel.BreakSentences(appId, text, language);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginBreakSentences(string appId, string text, string language, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginBreakSentences(appId, text, language, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public int[] EndBreakSentences(System.IAsyncResult result)
        {
            return base.Channel.EndBreakSentences(result);
        }

        private System.IAsyncResult OnBeginBreakSentences(object[] inValues, System.AsyncCallback callback, object asyncState)
        {
            string appId = ((string)(inValues[0]));
            string text = ((string)(inValues[1]));
            string language = ((string)(inValues[2]));
            return this.BeginBreakSentences(appId, text, language, callback, asyncState);
        }

        private object[] OnEndBreakSentences(System.IAsyncResult result)
        {
            int[] retVal = this.EndBreakSentences(result);
            return new object[] {
                    retVal};
        }

        private void OnBreakSentencesCompleted(object state)
        {
            if ((this.BreakSentencesCompleted != null))
            {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.BreakSentencesCompleted(this, new BreakSentencesCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        public void BreakSentencesAsync(string appId, string text, string language)
        {
            this.BreakSentencesAsync(appId, text, language, null);
        }

        public void BreakSentencesAsync(string appId, string text, string language, object userState)
        {
            if ((this.onBeginBreakSentencesDelegate == null))
            {
                this.onBeginBreakSentencesDelegate = new BeginOperationDelegate(this.OnBeginBreakSentences);
            }
            if ((this.onEndBreakSentencesDelegate == null))
            {
                this.onEndBreakSentencesDelegate = new EndOperationDelegate(this.OnEndBreakSentences);
            }
            if ((this.onBreakSentencesCompletedDelegate == null))
            {
                this.onBreakSentencesCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnBreakSentencesCompleted);
            }
            base.InvokeAsync(this.onBeginBreakSentencesDelegate, new object[] {
                        appId,
                        text,
                        language}, this.onEndBreakSentencesDelegate, this.onBreakSentencesCompletedDelegate, userState);
        }

        public string Detect(string appId, string text)
        {
            return base.Channel.Detect(appId, text);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginDetect(string appId, string text, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginDetect(appId, text, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string EndDetect(System.IAsyncResult result)
        {
            return base.Channel.EndDetect(result);
        }

        private System.IAsyncResult OnBeginDetect(object[] inValues, System.AsyncCallback callback, object asyncState)
        {
            string appId = ((string)(inValues[0]));
            string text = ((string)(inValues[1]));
            return this.BeginDetect(appId, text, callback, asyncState);
        }

        private object[] OnEndDetect(System.IAsyncResult result)
        {
            string retVal = this.EndDetect(result);
            return new object[] {
                    retVal};
        }

        private void OnDetectCompleted(object state)
        {
            if ((this.DetectCompleted != null))
            {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.DetectCompleted(this, new DetectCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        public void DetectAsync(string appId, string text)
        {
            this.DetectAsync(appId, text, null);
        }

        public void DetectAsync(string appId, string text, object userState)
        {
            if ((this.onBeginDetectDelegate == null))
            {
                this.onBeginDetectDelegate = new BeginOperationDelegate(this.OnBeginDetect);
            }
            if ((this.onEndDetectDelegate == null))
            {
                this.onEndDetectDelegate = new EndOperationDelegate(this.OnEndDetect);
            }
            if ((this.onDetectCompletedDelegate == null))
            {
                this.onDetectCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnDetectCompleted);
            }
            base.InvokeAsync(this.onBeginDetectDelegate, new object[] {
                        appId,
                        text}, this.onEndDetectDelegate, this.onDetectCompletedDelegate, userState);
        }

        public string[] DetectArray(string appId, string[] texts)
        {
            return base.Channel.DetectArray(appId, texts);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginDetectArray(string appId, string[] texts, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginDetectArray(appId, texts, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string[] EndDetectArray(System.IAsyncResult result)
        {
            return base.Channel.EndDetectArray(result);
        }

        private System.IAsyncResult OnBeginDetectArray(object[] inValues, System.AsyncCallback callback, object asyncState)
        {
            string appId = ((string)(inValues[0]));
            string[] texts = ((string[])(inValues[1]));
            return this.BeginDetectArray(appId, texts, callback, asyncState);
        }

        private object[] OnEndDetectArray(System.IAsyncResult result)
        {
            string[] retVal = this.EndDetectArray(result);
            return new object[] {
                    retVal};
        }

        private void OnDetectArrayCompleted(object state)
        {
            if ((this.DetectArrayCompleted != null))
            {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.DetectArrayCompleted(this, new DetectArrayCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        public void DetectArrayAsync(string appId, string[] texts)
        {
            this.DetectArrayAsync(appId, texts, null);
        }

        public void DetectArrayAsync(string appId, string[] texts, object userState)
        {
            if ((this.onBeginDetectArrayDelegate == null))
            {
                this.onBeginDetectArrayDelegate = new BeginOperationDelegate(this.OnBeginDetectArray);
            }
            if ((this.onEndDetectArrayDelegate == null))
            {
                this.onEndDetectArrayDelegate = new EndOperationDelegate(this.OnEndDetectArray);
            }
            if ((this.onDetectArrayCompletedDelegate == null))
            {
                this.onDetectArrayCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnDetectArrayCompleted);
            }
            base.InvokeAsync(this.onBeginDetectArrayDelegate, new object[] {
                        appId,
                        texts}, this.onEndDetectArrayDelegate, this.onDetectArrayCompletedDelegate, userState);
        }

        public string GetAppIdToken(string appId, int minRatingRead, int maxRatingWrite, int expireSeconds)
        {
            return base.Channel.GetAppIdToken(appId, minRatingRead, maxRatingWrite, expireSeconds);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetAppIdToken(string appId, int minRatingRead, int maxRatingWrite, int expireSeconds, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginGetAppIdToken(appId, minRatingRead, maxRatingWrite, expireSeconds, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string EndGetAppIdToken(System.IAsyncResult result)
        {
            return base.Channel.EndGetAppIdToken(result);
        }

        private System.IAsyncResult OnBeginGetAppIdToken(object[] inValues, System.AsyncCallback callback, object asyncState)
        {
            string appId = ((string)(inValues[0]));
            int minRatingRead = ((int)(inValues[1]));
            int maxRatingWrite = ((int)(inValues[2]));
            int expireSeconds = ((int)(inValues[3]));
            return this.BeginGetAppIdToken(appId, minRatingRead, maxRatingWrite, expireSeconds, callback, asyncState);
        }

        private object[] OnEndGetAppIdToken(System.IAsyncResult result)
        {
            string retVal = this.EndGetAppIdToken(result);
            return new object[] {
                    retVal};
        }

        private void OnGetAppIdTokenCompleted(object state)
        {
            if ((this.GetAppIdTokenCompleted != null))
            {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetAppIdTokenCompleted(this, new GetAppIdTokenCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        public void GetAppIdTokenAsync(string appId, int minRatingRead, int maxRatingWrite, int expireSeconds)
        {
            this.GetAppIdTokenAsync(appId, minRatingRead, maxRatingWrite, expireSeconds, null);
        }

        public void GetAppIdTokenAsync(string appId, int minRatingRead, int maxRatingWrite, int expireSeconds, object userState)
        {
            if ((this.onBeginGetAppIdTokenDelegate == null))
            {
                this.onBeginGetAppIdTokenDelegate = new BeginOperationDelegate(this.OnBeginGetAppIdToken);
            }
            if ((this.onEndGetAppIdTokenDelegate == null))
            {
                this.onEndGetAppIdTokenDelegate = new EndOperationDelegate(this.OnEndGetAppIdToken);
            }
            if ((this.onGetAppIdTokenCompletedDelegate == null))
            {
                this.onGetAppIdTokenCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetAppIdTokenCompleted);
            }
            base.InvokeAsync(this.onBeginGetAppIdTokenDelegate, new object[] {
                        appId,
                        minRatingRead,
                        maxRatingWrite,
                        expireSeconds}, this.onEndGetAppIdTokenDelegate, this.onGetAppIdTokenCompletedDelegate, userState);
        }

        public string[] GetLanguageNames(string appId, string locale, string[] languageCodes)
        {
            return base.Channel.GetLanguageNames(appId, locale, languageCodes);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetLanguageNames(string appId, string locale, string[] languageCodes, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginGetLanguageNames(appId, locale, languageCodes, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string[] EndGetLanguageNames(System.IAsyncResult result)
        {
            return base.Channel.EndGetLanguageNames(result);
        }

        private System.IAsyncResult OnBeginGetLanguageNames(object[] inValues, System.AsyncCallback callback, object asyncState)
        {
            string appId = ((string)(inValues[0]));
            string locale = ((string)(inValues[1]));
            string[] languageCodes = ((string[])(inValues[2]));
            return this.BeginGetLanguageNames(appId, locale, languageCodes, callback, asyncState);
        }

        private object[] OnEndGetLanguageNames(System.IAsyncResult result)
        {
            string[] retVal = this.EndGetLanguageNames(result);
            return new object[] {
                    retVal};
        }

        private void OnGetLanguageNamesCompleted(object state)
        {
            if ((this.GetLanguageNamesCompleted != null))
            {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetLanguageNamesCompleted(this, new GetLanguageNamesCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        public void GetLanguageNamesAsync(string appId, string locale, string[] languageCodes)
        {
            this.GetLanguageNamesAsync(appId, locale, languageCodes, null);
        }

        public void GetLanguageNamesAsync(string appId, string locale, string[] languageCodes, object userState)
        {
            if ((this.onBeginGetLanguageNamesDelegate == null))
            {
                this.onBeginGetLanguageNamesDelegate = new BeginOperationDelegate(this.OnBeginGetLanguageNames);
            }
            if ((this.onEndGetLanguageNamesDelegate == null))
            {
                this.onEndGetLanguageNamesDelegate = new EndOperationDelegate(this.OnEndGetLanguageNames);
            }
            if ((this.onGetLanguageNamesCompletedDelegate == null))
            {
                this.onGetLanguageNamesCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetLanguageNamesCompleted);
            }
            base.InvokeAsync(this.onBeginGetLanguageNamesDelegate, new object[] {
                        appId,
                        locale,
                        languageCodes}, this.onEndGetLanguageNamesDelegate, this.onGetLanguageNamesCompletedDelegate, userState);
        }

        public string[] GetLanguagesForSpeak(string appId)
        {
            return base.Channel.GetLanguagesForSpeak(appId);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetLanguagesForSpeak(string appId, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginGetLanguagesForSpeak(appId, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string[] EndGetLanguagesForSpeak(System.IAsyncResult result)
        {
            return base.Channel.EndGetLanguagesForSpeak(result);
        }

        private System.IAsyncResult OnBeginGetLanguagesForSpeak(object[] inValues, System.AsyncCallback callback, object asyncState)
        {
            string appId = ((string)(inValues[0]));
            return this.BeginGetLanguagesForSpeak(appId, callback, asyncState);
        }

        private object[] OnEndGetLanguagesForSpeak(System.IAsyncResult result)
        {
            string[] retVal = this.EndGetLanguagesForSpeak(result);
            return new object[] {
                    retVal};
        }

        private void OnGetLanguagesForSpeakCompleted(object state)
        {
            if ((this.GetLanguagesForSpeakCompleted != null))
            {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetLanguagesForSpeakCompleted(this, new GetLanguagesForSpeakCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        public void GetLanguagesForSpeakAsync(string appId)
        {
            this.GetLanguagesForSpeakAsync(appId, null);
        }

        public void GetLanguagesForSpeakAsync(string appId, object userState)
        {
            if ((this.onBeginGetLanguagesForSpeakDelegate == null))
            {
                this.onBeginGetLanguagesForSpeakDelegate = new BeginOperationDelegate(this.OnBeginGetLanguagesForSpeak);
            }
            if ((this.onEndGetLanguagesForSpeakDelegate == null))
            {
                this.onEndGetLanguagesForSpeakDelegate = new EndOperationDelegate(this.OnEndGetLanguagesForSpeak);
            }
            if ((this.onGetLanguagesForSpeakCompletedDelegate == null))
            {
                this.onGetLanguagesForSpeakCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetLanguagesForSpeakCompleted);
            }
            base.InvokeAsync(this.onBeginGetLanguagesForSpeakDelegate, new object[] {
                        appId}, this.onEndGetLanguagesForSpeakDelegate, this.onGetLanguagesForSpeakCompletedDelegate, userState);
        }

        public string[] GetLanguagesForTranslate(string appId)
        {
            return base.Channel.GetLanguagesForTranslate(appId);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetLanguagesForTranslate(string appId, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginGetLanguagesForTranslate(appId, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string[] EndGetLanguagesForTranslate(System.IAsyncResult result)
        {
            return base.Channel.EndGetLanguagesForTranslate(result);
        }

        private System.IAsyncResult OnBeginGetLanguagesForTranslate(object[] inValues, System.AsyncCallback callback, object asyncState)
        {
            string appId = ((string)(inValues[0]));
            return this.BeginGetLanguagesForTranslate(appId, callback, asyncState);
        }

        private object[] OnEndGetLanguagesForTranslate(System.IAsyncResult result)
        {
            string[] retVal = this.EndGetLanguagesForTranslate(result);
            return new object[] {
                    retVal};
        }

        private void OnGetLanguagesForTranslateCompleted(object state)
        {
            if ((this.GetLanguagesForTranslateCompleted != null))
            {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetLanguagesForTranslateCompleted(this, new GetLanguagesForTranslateCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        public void GetLanguagesForTranslateAsync(string appId)
        {
            this.GetLanguagesForTranslateAsync(appId, null);
        }

        public void GetLanguagesForTranslateAsync(string appId, object userState)
        {
            if ((this.onBeginGetLanguagesForTranslateDelegate == null))
            {
                this.onBeginGetLanguagesForTranslateDelegate = new BeginOperationDelegate(this.OnBeginGetLanguagesForTranslate);
            }
            if ((this.onEndGetLanguagesForTranslateDelegate == null))
            {
                this.onEndGetLanguagesForTranslateDelegate = new EndOperationDelegate(this.OnEndGetLanguagesForTranslate);
            }
            if ((this.onGetLanguagesForTranslateCompletedDelegate == null))
            {
                this.onGetLanguagesForTranslateCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetLanguagesForTranslateCompleted);
            }
            base.InvokeAsync(this.onBeginGetLanguagesForTranslateDelegate, new object[] {
                        appId}, this.onEndGetLanguagesForTranslateDelegate, this.onGetLanguagesForTranslateCompletedDelegate, userState);
        }

        public GetTranslationsResponse GetTranslations(string appId, string text, string from, string to, int maxTranslations, TranslateOptions options)
        {
            return base.Channel.GetTranslations(appId, text, from, to, maxTranslations, options);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetTranslations(string appId, string text, string from, string to, int maxTranslations, TranslateOptions options, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginGetTranslations(appId, text, from, to, maxTranslations, options, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public GetTranslationsResponse EndGetTranslations(System.IAsyncResult result)
        {
            return base.Channel.EndGetTranslations(result);
        }

        private System.IAsyncResult OnBeginGetTranslations(object[] inValues, System.AsyncCallback callback, object asyncState)
        {
            string appId = ((string)(inValues[0]));
            string text = ((string)(inValues[1]));
            string from = ((string)(inValues[2]));
            string to = ((string)(inValues[3]));
            int maxTranslations = ((int)(inValues[4]));
            TranslateOptions options = ((TranslateOptions)(inValues[5]));
            return this.BeginGetTranslations(appId, text, from, to, maxTranslations, options, callback, asyncState);
        }

        private object[] OnEndGetTranslations(System.IAsyncResult result)
        {
            GetTranslationsResponse retVal = this.EndGetTranslations(result);
            return new object[] {
                    retVal};
        }

        private void OnGetTranslationsCompleted(object state)
        {
            if ((this.GetTranslationsCompleted != null))
            {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetTranslationsCompleted(this, new GetTranslationsCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        public void GetTranslationsAsync(string appId, string text, string from, string to, int maxTranslations, TranslateOptions options)
        {
            this.GetTranslationsAsync(appId, text, from, to, maxTranslations, options, null);
        }

        public void GetTranslationsAsync(string appId, string text, string from, string to, int maxTranslations, TranslateOptions options, object userState)
        {
            if ((this.onBeginGetTranslationsDelegate == null))
            {
                this.onBeginGetTranslationsDelegate = new BeginOperationDelegate(this.OnBeginGetTranslations);
            }
            if ((this.onEndGetTranslationsDelegate == null))
            {
                this.onEndGetTranslationsDelegate = new EndOperationDelegate(this.OnEndGetTranslations);
            }
            if ((this.onGetTranslationsCompletedDelegate == null))
            {
                this.onGetTranslationsCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetTranslationsCompleted);
            }
            base.InvokeAsync(this.onBeginGetTranslationsDelegate, new object[] {
                        appId,
                        text,
                        from,
                        to,
                        maxTranslations,
                        options}, this.onEndGetTranslationsDelegate, this.onGetTranslationsCompletedDelegate, userState);
        }

        public string Translate(string appId, string text, string from, string to)
        {
            return base.Channel.Translate(appId, text, from, to);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginTranslate(string appId, string text, string from, string to, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginTranslate(appId, text, from, to, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string EndTranslate(System.IAsyncResult result)
        {
            return base.Channel.EndTranslate(result);
        }

        private System.IAsyncResult OnBeginTranslate(object[] inValues, System.AsyncCallback callback, object asyncState)
        {
            string appId = ((string)(inValues[0]));
            string text = ((string)(inValues[1]));
            string from = ((string)(inValues[2]));
            string to = ((string)(inValues[3]));
            return this.BeginTranslate(appId, text, from, to, callback, asyncState);
        }

        private object[] OnEndTranslate(System.IAsyncResult result)
        {
            string retVal = this.EndTranslate(result);
            return new object[] {
                    retVal};
        }

        private void OnTranslateCompleted(object state)
        {
            if ((this.TranslateCompleted != null))
            {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.TranslateCompleted(this, new TranslateCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        public void TranslateAsync(string appId, string text, string from, string to)
        {
            this.TranslateAsync(appId, text, from, to, null);
        }

        public void TranslateAsync(string appId, string text, string from, string to, object userState)
        {
            if ((this.onBeginTranslateDelegate == null))
            {
                this.onBeginTranslateDelegate = new BeginOperationDelegate(this.OnBeginTranslate);
            }
            if ((this.onEndTranslateDelegate == null))
            {
                this.onEndTranslateDelegate = new EndOperationDelegate(this.OnEndTranslate);
            }
            if ((this.onTranslateCompletedDelegate == null))
            {
                this.onTranslateCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnTranslateCompleted);
            }
            base.InvokeAsync(this.onBeginTranslateDelegate, new object[] {
                        appId,
                        text,
                        from,
                        to}, this.onEndTranslateDelegate, this.onTranslateCompletedDelegate, userState);
        }

        public void AddTranslationArray(string appId, Translation[] translations, string from, string to, TranslateOptions options)
        {
            base.Channel.AddTranslationArray(appId, translations, from, to, options);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginAddTranslationArray(string appId, Translation[] translations, string from, string to, TranslateOptions options, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginAddTranslationArray(appId, translations, from, to, options, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndAddTranslationArray(System.IAsyncResult result)
        {
            base.Channel.EndAddTranslationArray(result);
        }

        private System.IAsyncResult OnBeginAddTranslationArray(object[] inValues, System.AsyncCallback callback, object asyncState)
        {
            string appId = ((string)(inValues[0]));
            Translation[] translations = ((Translation[])(inValues[1]));
            string from = ((string)(inValues[2]));
            string to = ((string)(inValues[3]));
            TranslateOptions options = ((TranslateOptions)(inValues[4]));
            return this.BeginAddTranslationArray(appId, translations, from, to, options, callback, asyncState);
        }

        private object[] OnEndAddTranslationArray(System.IAsyncResult result)
        {
            this.EndAddTranslationArray(result);
            return null;
        }

        private void OnAddTranslationArrayCompleted(object state)
        {
            if ((this.AddTranslationArrayCompleted != null))
            {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.AddTranslationArrayCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        public void AddTranslationArrayAsync(string appId, Translation[] translations, string from, string to, TranslateOptions options)
        {
            this.AddTranslationArrayAsync(appId, translations, from, to, options, null);
        }

        public void AddTranslationArrayAsync(string appId, Translation[] translations, string from, string to, TranslateOptions options, object userState)
        {
            if ((this.onBeginAddTranslationArrayDelegate == null))
            {
                this.onBeginAddTranslationArrayDelegate = new BeginOperationDelegate(this.OnBeginAddTranslationArray);
            }
            if ((this.onEndAddTranslationArrayDelegate == null))
            {
                this.onEndAddTranslationArrayDelegate = new EndOperationDelegate(this.OnEndAddTranslationArray);
            }
            if ((this.onAddTranslationArrayCompletedDelegate == null))
            {
                this.onAddTranslationArrayCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddTranslationArrayCompleted);
            }
            base.InvokeAsync(this.onBeginAddTranslationArrayDelegate, new object[] {
                        appId,
                        translations,
                        from,
                        to,
                        options}, this.onEndAddTranslationArrayDelegate, this.onAddTranslationArrayCompletedDelegate, userState);
        }

        public GetTranslationsResponse[] GetTranslationsArray(string appId, string[] texts, string from, string to, int maxTranslations, TranslateOptions options)
        {
            return base.Channel.GetTranslationsArray(appId, texts, from, to, maxTranslations, options);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetTranslationsArray(string appId, string[] texts, string from, string to, int maxTranslations, TranslateOptions options, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginGetTranslationsArray(appId, texts, from, to, maxTranslations, options, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public GetTranslationsResponse[] EndGetTranslationsArray(System.IAsyncResult result)
        {
            return base.Channel.EndGetTranslationsArray(result);
        }

        private System.IAsyncResult OnBeginGetTranslationsArray(object[] inValues, System.AsyncCallback callback, object asyncState)
        {
            string appId = ((string)(inValues[0]));
            string[] texts = ((string[])(inValues[1]));
            string from = ((string)(inValues[2]));
            string to = ((string)(inValues[3]));
            int maxTranslations = ((int)(inValues[4]));
            TranslateOptions options = ((TranslateOptions)(inValues[5]));
            return this.BeginGetTranslationsArray(appId, texts, from, to, maxTranslations, options, callback, asyncState);
        }

        private object[] OnEndGetTranslationsArray(System.IAsyncResult result)
        {
            GetTranslationsResponse[] retVal = this.EndGetTranslationsArray(result);
            return new object[] {
                    retVal};
        }

        private void OnGetTranslationsArrayCompleted(object state)
        {
            if ((this.GetTranslationsArrayCompleted != null))
            {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetTranslationsArrayCompleted(this, new GetTranslationsArrayCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        public void GetTranslationsArrayAsync(string appId, string[] texts, string from, string to, int maxTranslations, TranslateOptions options)
        {
            this.GetTranslationsArrayAsync(appId, texts, from, to, maxTranslations, options, null);
        }

        public void GetTranslationsArrayAsync(string appId, string[] texts, string from, string to, int maxTranslations, TranslateOptions options, object userState)
        {
            if ((this.onBeginGetTranslationsArrayDelegate == null))
            {
                this.onBeginGetTranslationsArrayDelegate = new BeginOperationDelegate(this.OnBeginGetTranslationsArray);
            }
            if ((this.onEndGetTranslationsArrayDelegate == null))
            {
                this.onEndGetTranslationsArrayDelegate = new EndOperationDelegate(this.OnEndGetTranslationsArray);
            }
            if ((this.onGetTranslationsArrayCompletedDelegate == null))
            {
                this.onGetTranslationsArrayCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetTranslationsArrayCompleted);
            }
            base.InvokeAsync(this.onBeginGetTranslationsArrayDelegate, new object[] {
                        appId,
                        texts,
                        from,
                        to,
                        maxTranslations,
                        options}, this.onEndGetTranslationsArrayDelegate, this.onGetTranslationsArrayCompletedDelegate, userState);
        }

        public string Speak(string appId, string text, string language, string format)
        {
            return base.Channel.Speak(appId, text, language, format);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginSpeak(string appId, string text, string language, string format, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginSpeak(appId, text, language, format, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string EndSpeak(System.IAsyncResult result)
        {
            return base.Channel.EndSpeak(result);
        }

        private System.IAsyncResult OnBeginSpeak(object[] inValues, System.AsyncCallback callback, object asyncState)
        {
            string appId = ((string)(inValues[0]));
            string text = ((string)(inValues[1]));
            string language = ((string)(inValues[2]));
            string format = ((string)(inValues[3]));
            return this.BeginSpeak(appId, text, language, format, callback, asyncState);
        }

        private object[] OnEndSpeak(System.IAsyncResult result)
        {
            string retVal = this.EndSpeak(result);
            return new object[] {
                    retVal};
        }

        private void OnSpeakCompleted(object state)
        {
            if ((this.SpeakCompleted != null))
            {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.SpeakCompleted(this, new SpeakCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        public void SpeakAsync(string appId, string text, string language, string format)
        {
            this.SpeakAsync(appId, text, language, format, null);
        }

        public void SpeakAsync(string appId, string text, string language, string format, object userState)
        {
            if ((this.onBeginSpeakDelegate == null))
            {
                this.onBeginSpeakDelegate = new BeginOperationDelegate(this.OnBeginSpeak);
            }
            if ((this.onEndSpeakDelegate == null))
            {
                this.onEndSpeakDelegate = new EndOperationDelegate(this.OnEndSpeak);
            }
            if ((this.onSpeakCompletedDelegate == null))
            {
                this.onSpeakCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSpeakCompleted);
            }
            base.InvokeAsync(this.onBeginSpeakDelegate, new object[] {
                        appId,
                        text,
                        language,
                        format}, this.onEndSpeakDelegate, this.onSpeakCompletedDelegate, userState);
        }

        public TranslateArrayResponse[] TranslateArray(string appId, string[] texts, string from, string to, TranslateOptions options)
        {
            return base.Channel.TranslateArray(appId, texts, from, to, options);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginTranslateArray(string appId, string[] texts, string from, string to, TranslateOptions options, System.AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginTranslateArray(appId, texts, from, to, options, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public TranslateArrayResponse[] EndTranslateArray(System.IAsyncResult result)
        {
            return base.Channel.EndTranslateArray(result);
        }

        private System.IAsyncResult OnBeginTranslateArray(object[] inValues, System.AsyncCallback callback, object asyncState)
        {
            string appId = ((string)(inValues[0]));
            string[] texts = ((string[])(inValues[1]));
            string from = ((string)(inValues[2]));
            string to = ((string)(inValues[3]));
            TranslateOptions options = ((TranslateOptions)(inValues[4]));
            return this.BeginTranslateArray(appId, texts, from, to, options, callback, asyncState);
        }

        private object[] OnEndTranslateArray(System.IAsyncResult result)
        {
            TranslateArrayResponse[] retVal = this.EndTranslateArray(result);
            return new object[] {
                    retVal};
        }

        private void OnTranslateArrayCompleted(object state)
        {
            if ((this.TranslateArrayCompleted != null))
            {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.TranslateArrayCompleted(this, new TranslateArrayCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        public void TranslateArrayAsync(string appId, string[] texts, string from, string to, TranslateOptions options)
        {
            this.TranslateArrayAsync(appId, texts, from, to, options, null);
        }

        public void TranslateArrayAsync(string appId, string[] texts, string from, string to, TranslateOptions options, object userState)
        {
            if ((this.onBeginTranslateArrayDelegate == null))
            {
                this.onBeginTranslateArrayDelegate = new BeginOperationDelegate(this.OnBeginTranslateArray);
            }
            if ((this.onEndTranslateArrayDelegate == null))
            {
                this.onEndTranslateArrayDelegate = new EndOperationDelegate(this.OnEndTranslateArray);
            }
            if ((this.onTranslateArrayCompletedDelegate == null))
            {
                this.onTranslateArrayCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnTranslateArrayCompleted);
            }
            base.InvokeAsync(this.onBeginTranslateArrayDelegate, new object[] {
                        appId,
                        texts,
                        from,
                        to,
                        options}, this.onEndTranslateArrayDelegate, this.onTranslateArrayCompletedDelegate, userState);
        }
    }
}
