using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Globalization;

namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
    class SmsSenderSplitter
    {
        const int PageNumberMaxValue = 99;
        const double MinSplitMessageLengthFactor = 0.9;// Минимальный размер смс, котрый соглашаемся передавать. Если размер слишком маленьк, значит он слишком длиный для данного смс и его придётся пердавать в другом.

        StringBuilder _Builder;// Используется для хранения текста очередного смс.

        #region Properties

        SmsSenderNode _SmsSenderNode;
        public SmsSenderNode SmsSenderNode
        {
            get { return _SmsSenderNode; }
            set { _SmsSenderNode = value; }
        }
        #endregion
        
        public SmsSenderSplitter(SmsSenderNode serviceInfo)
        {
            SmsSenderNode = serviceInfo;
            _Builder = new StringBuilder(Math.Max(serviceInfo.MaxSbcsPerMessage, serviceInfo.MaxDbcsPerMessage) + 10);
        }

        /// <summary>
        /// Добавляем к смс номер страницы
        /// </summary>
        /// <param name="messages"></param>
        void AppendPageNumber(List<string> messages)
        {
            for (int index = 0; index < messages.Count; index++)
                messages[index] = messages[index].Insert(0, GetPageNumberString(index + 1, messages.Count));// Нумеруем начиная с 1, а в списке нумерация начинается с 0
        }
        
        /// <summary>
        /// Может ли символ начать новый список
        /// </summary>
        /// <param name="c"></param>
        /// <param name="category"></param>
        /// <returns></returns>
        bool CanNewAliquotStart(char c, UnicodeCategory category)
        {
            return category == UnicodeCategory.OpenPunctuation ||																																							// ( [ { 	
                category == UnicodeCategory.InitialQuotePunctuation ||																																					// “ ‘ ‛ “ ‟	
                char.IsWhiteSpace(c);																																																	// пробелы
		}
        bool CanCurrentAliquotEnd(char c, UnicodeCategory category)
        {
            return
                category == UnicodeCategory.DashPunctuation ||																																			// ‐ ‒ – — ― 
                category == UnicodeCategory.EnclosingMark ||																																			// ҈ ҉
                category == UnicodeCategory.ClosePunctuation ||																																			// ) ] }
                category == UnicodeCategory.FinalQuotePunctuation ||																																	// ’ ” › »'
                category == UnicodeCategory.OtherPunctuation ||																																			// . , ? ?)
                category == UnicodeCategory.ConnectorPunctuation;																																				// _ ‿ ⁀ ⁔ ︳︴ ﹍﹎﹏ _
        }

        string GetPageNumberString(int pageNumber, int pagesCount)
        {
            pageNumber = pageNumber % (PageNumberMaxValue + 1);
            pagesCount = pagesCount % (PageNumberMaxValue + 1);
            return string.Format("({0}/{1})", pageNumber, pagesCount);
        }

        int GetPageNumberLength()
        {
            int pageNumberLength = GetPageNumberString(PageNumberMaxValue, PageNumberMaxValue).Length;

            if (pageNumberLength >= SmsSenderNode.MaxDbcsPerMessage)
                return 0;

            if (pageNumberLength >= SmsSenderNode.MaxSbcsPerMessage)
                return 0;

            return pageNumberLength;
        }

        bool IsDbcsChar(char c)
        {
            if (c < '\u1100')
                return false;

            if ((c >= '\u4e00') && (c <= '\u9fff'))
                return true;

            if ((c >= '\u3000') && (c <= '\u33ff'))
                return true;

            if ((c >= '\u1100') && (c <= '\u11f9'))
                return true;

            if ((c >= '\uac00') && (c <= '\ud7a3'))
                return true;

            if ((c >= '\ue815') && (c <= '\ue864'))
                return true;

            if ((c >= '\uf900') && (c <= '\ufaff'))
                return true;

            if ((c >= '\ufe30') && (c <= '\ufe4f'))
                return true;

            if ((c >= '\uff00') && (c <= '\uff5f'))
                return true;

            if ((c >= '\ue000') && (c <= '\ue7ff'))
                return true;

            if ((c >= '\u3400') && (c <= '\u4db5'))
                return true;

            if ((c >= '\u2460') && (c <= '\u24ff'))
                return true;

            return false;
        }

        bool CanNextAliquotStart(char c, UnicodeCategory category)
        {
            if (category == UnicodeCategory.Control && !char.IsWhiteSpace(c))
                return false;

            if (category == UnicodeCategory.Surrogate)
                return false;

            if (category == UnicodeCategory.PrivateUse)
                return false;

            return true;
        }

        /// <summary>
        /// Пытается вычленить из переданной строки кусочек, который помещается в смс
        /// </summary>
        /// <param name="text">Текст</param>
        /// <param name="startIndex">С какого символа начинать</param>
        /// <param name="pageNumberLength">Длина цифры номера страницы, который будет добавлен в смс</param>
        /// <param name="pageLinks">Связаны ли кусочки с одним номером страницы. оличаются только порядком.</param>
        /// <param name="messages">В каждый элемент списка будет записан текст, который поместится в одно смс</param>
        /// <returns>Кол-во обработанных символов.</returns>
        private int AppendMessagePage(string text, int startIndex, int pageNumberLength, List<int> pageLinks,
                                       List<string> messages)
        {
            _Builder.Length = 0;// обнуляем

            if (text.Length == 0)
            {
                messages.Add(_Builder.ToString());// Просто добавляем пустой кусок, чтобы показать, что исходный тест пуст.
                return 0;
            }

            int currentTextPos = startIndex;

            // Не вставляем пробелы в начало текста.
            while ((currentTextPos < text.Length) && char.IsWhiteSpace(text[currentTextPos]))
                currentTextPos++;

            bool isDbcsMessage = false;
            int lastCanEndPos = 0;//текщий размер кусочка
            int lastCanEndPagePos = 0;// Размер первого кусочка.
            int pageLinkIndex = 0;
            int pageLinkPos = -1;
            while (currentTextPos < text.Length)
            {
                char c = text[currentTextPos];
                UnicodeCategory category = char.GetUnicodeCategory(c);

                if (!CanNextAliquotStart(c, category))
                {
                    // Пропускаем эти символы
                }
                else
                {
                    if (!isDbcsMessage)
                    {
                        if (IsDbcsChar(c))
                        {
                            if (_Builder.Length + pageNumberLength > SmsSenderNode.MaxDbcsPerMessage)
                                break; // Больше не влезет

                            isDbcsMessage = true;
                        }
                    }

                    if (CanNewAliquotStart(c, category))
                    {
                        lastCanEndPos = currentTextPos;
                        lastCanEndPagePos = _Builder.Length;
                    }

                    _Builder.Append(c);
                }

                currentTextPos++;

                if (pageLinks != null)
                {
                    // Если мы должны быть связанны, значит мы не должны разделить кусок текста на части. Вот блок, который это контролирует
                    if (currentTextPos == pageLinks[pageLinkIndex])
                    {
                        pageLinkIndex++;
                        while ((pageLinkIndex < pageLinks.Count) && (currentTextPos == pageLinks[pageLinkIndex]))
                            pageLinkIndex++;

                        pageLinkPos = _Builder.Length;
                        break;
                    }
                    else
                        if (CanCurrentAliquotEnd(c, category))
                        {
                            lastCanEndPos = currentTextPos;
                            lastCanEndPagePos = _Builder.Length;
                        }
                }
                else
                    if (CanCurrentAliquotEnd(c, category))
                    {
                        lastCanEndPos = currentTextPos;
                        lastCanEndPagePos = _Builder.Length;
                    }


                if (_Builder.Length + pageNumberLength >= (isDbcsMessage ? SmsSenderNode.MaxDbcsPerMessage : SmsSenderNode.MaxSbcsPerMessage))
                {
                    if (pageLinkIndex > 0)
                    {
                        // Переходим к началу связаной части
                        currentTextPos = pageLinks[pageLinkIndex - 1];
                        _Builder.Length = pageLinkPos;
                    }
                    else
                    {
                        // Если этот кусочек получился слишком долгим, то честно говоря, илучше не использовать его. Всёравно больше текста получить не удастся.
                        if (lastCanEndPagePos + pageNumberLength < (int)((isDbcsMessage ? SmsSenderNode.MaxDbcsPerMessage : SmsSenderNode.MaxSbcsPerMessage) * MinSplitMessageLengthFactor))
                            break;
                        // Переходим к последней точке прерывания
                        currentTextPos = lastCanEndPos;
                        _Builder.Length = lastCanEndPagePos;
                    }

                    break;
                }
            }

            // Добавляем элемент в список
            if (messages != null)
            {
                //Добавляем если только это не последняя пустая часть текста, которая была оабнаружена при разбивке
                if (_Builder.Length > 0)
                    messages.Add(_Builder.ToString());
            }

            return currentTextPos - startIndex;// Возвращаем, сколько символом было использовано
        }


        /// <summary>
        /// Напоминание:
        /// Трудно представить себе ситуацию, когда нам бы захотелось разорвать служебную информацию в смс посреди.
        /// Например, было бы глупо ожидать, что Unicode слово поместиться в сообщение, для кодировки KOI8-U.Однако,
        /// сделать это было бы вполне логичным для кодировки UTF-8. Точно также разбив сообщение на части в
        /// случае кодировки U KOI8-U каждая из этих частей будет иметь тот же вид, что и изначальное сообщение.
        /// Если же мы, попавыл в такую ситуацию со словом Unicode, то полученные части этого слова не будут
        /// иметь общую служебную часть. Т.е. данные части будут иметь разную кодировку и на принимающей
        /// стороне мы неизбежно получим ошибку при попытке их декодирования.
        /// 
        /// Помимо этого, мы по умолчанию склеиваем служебные символы с основным текстом. Между прочим, это будет
        /// создавать эффект, если мы поставим что-то вроде: «ща приеду» - позвонит будет и кусок запятой
        /// с пробелом поместиться в первое сообщение, а вот весь остальной кусок в следующее, а не останется в одном
        /// объекте.( то же верно будет говорить и о тире и об одинарных кавычках и им подобных)
        /// </summary>
        /// <param name="text">Текст для разделения на смс.</param>
        /// <param name="pages">В каждый элемент списка будет записан текст, который поместится в одно смс</param>
        /// <returns>Помещается ли текст в список</returns>
        public bool CreatePages(string text, List<string> pages)
        {
            return CreatePages(text, int.MaxValue, true, pages);
        }
        /// <summary>
        /// Разбивает текст на смс
        /// </summary>
        /// <param name="text">Текст для разделения на смс.</param>
        /// <param name="maxMessages">Максимальное число смс</param>
        /// <param name="sendAsWhole">Отослать собранным сообщением или разбросать его по смске.</param>
        /// <param name="pages">В каждый элемент списка будет записан текст, который поместится в одно смс</param>
        /// <returns>>Поместиьл ли текст в смс</returns>
        virtual public bool CreatePages(string text, int maxMessages, bool sendAsWhole, List<string> pages)
        {
            if (text == null)
                throw new ArgumentNullException("text");
            if (pages == null)
                throw new ArgumentNullException("pages");

            maxMessages = Math.Min(maxMessages, SmsSenderNode.MaxMessagesPerSend);

            pages.Clear();

            int pageNumberLength = 0;
            if (sendAsWhole)
            {
                // Проверить, не получится ли так, что текст без нумерации страниц поместится полностью?
                if (text.Length == AppendMessagePage(text, 0, 0, null, pages))
                    return true;

                pageNumberLength = GetPageNumberLength();
                pages.Clear();
            }

            int current = 0;
            while (current < text.Length && pages.Count < maxMessages)
            {
                int count = AppendMessagePage(text, current, pageNumberLength, null, pages);
                current += count;
            }

            if (sendAsWhole)
                AppendPageNumber(pages);

            return current == text.Length;
        }

        [Conditional("DEBUG")]
        static void DebugSmsSenderDemo()
        {
            OmsDocument doc = new OmsDocument();
            doc.LoadXml
                (
				"<?xml version=\"1.0\" encoding=\"utf-16\"?>" + Environment.NewLine +
				"<serviceInfo xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://schemas.microsoft.com/office/Outlook/2006/OMS\">" + Environment.NewLine +
                "  <serviceProvider>SMSOfficer</serviceProvider>" + Environment.NewLine +
                "  <serviceUri>https://secure.smsofficer.com/oms/omsservice.asmx</serviceUri>" + Environment.NewLine +
                "  <signUpPage>http://www.smsofficer.com/</signUpPage>" + Environment.NewLine +
                "  <localName>SMSOfficer</localName>" + Environment.NewLine +
                "  <englishName>SMSOfficer</englishName>" + Environment.NewLine +
                "  <authenticationType>Other</authenticationType>" + Environment.NewLine +
                "  <batchSize>0</batchSize>" + Environment.NewLine +
                "  <supportedService>" + Environment.NewLine +
                "    <SMS_SENDER maxRecipientsPerMessage=\"1000\" maxMessagesPerSend=\"9\" maxSbcsPerMessage=\"160\" maxDbcsPerMessage=\"70\">" + Environment.NewLine +
                "      <LONG_SMS_SENDER maxRecipientsPerMessage=\"1000\" maxMessagesPerSend=\"9\" maxSbcsPerMessage=\"153\" maxDbcsPerMessage=\"67\" />" + Environment.NewLine +
                "    </SMS_SENDER>" + Environment.NewLine +
                "  </supportedService>" + Environment.NewLine +
                "</serviceInfo>"
                );
            ServiceInfoNode serviceInfo = doc.GetServiceInfoNode();

            SmsSenderNode smsSender = serviceInfo.GetSmsSenderNode();
            SmsSenderSplitter splitter = new SmsSenderSplitter(smsSender);

            List<string> messages = new List<string>();
            splitter.CreatePages
                (
                "Alert 'Test SMS 2' has successfully been added on 'Home'." + Environment.NewLine + Environment.NewLine +
                "You will receive alerts in e-mail. The timing and criteria for the " +
                "alerts depend on the settings entered when the alert was added." + Environment.NewLine + Environment.NewLine +
                "You can change this alert or any of your other alerts on the My Alerts " +
                "on this Site page.",
                messages
                );

            splitter.CreatePages("", messages);

            splitter.CreatePages("", messages);

            splitter.CreatePages
                (
                "<<Показать меню \t    Сообщений 6    Оценка 515        Оценить  " + Environment.NewLine +
                "Система Orphus" + Environment.NewLine +
                "Программируем панель задач Windows 7" + Environment.NewLine +
                "Возможности панели задач Windows 7 для .NET разработчика" + Environment.NewLine +
                "Автор: Иван Петров" + Environment.NewLine +
                "Источник: RSDN Magazine #2-2009" + Environment.NewLine +
                "Опубликовано: 13.10.2009" + Environment.NewLine +
                "Версия текста: 1.0" + Environment.NewLine +
                ".NET Sample Interop Library" + Environment.NewLine +
                "Progress Bar" + Environment.NewLine +
                "ThumbButtons" + Environment.NewLine +
                "OverlayIcons" + Environment.NewLine +
                "Windows manager" + Environment.NewLine +
                "ThumbnailPreview" + Environment.NewLine +
                "JumpLists" + Environment.NewLine +
                "Заключение" + Environment.NewLine +
                "Ссылки" + Environment.NewLine +
                "\t" + Environment.NewLine +
                Environment.NewLine +
                "Исходные коды к статье" + Environment.NewLine +
                Environment.NewLine +
                "Операционная система Windows 7 содержит большое количество нововведений и улучшений. Эти улучшения касаются безопасности, производительности, надежности и т.д. Серьезное внимание также уделено и пользовательскому интерфейсу. Для разработчиков Windows-приложений эта операционная система также представляет интерес, т.к. в ней содержатся элементы, на которые можно воздействовать программно." + Environment.NewLine +
                Environment.NewLine +
                "Первое, что бросается в глаза при работе с Windows 7 – это, конечно, обновленная панель задач. В новой панели задач действительно много концептуальных изменений. На протяжении этой статьи мы поговорим об основных нововведениях, касающихся новой панели задач, и о ее программной модели." + Environment.NewLine +
                ".NET Sample Interop Library" + Environment.NewLine +
                Environment.NewLine +
                "С точки зрения разработчика клиентских Windows-приложений, процесс использования данной функциональности в собственных приложениях выглядит достаточно просто. Взаимодействие с ОС происходит на неуправляемом уровне через COM-объекты. Именно поэтому для .NET-приложений необходима реализация управляемых оберток. Всю эту работу уже проделали разработчики из Microsoft и поместили ее результат в библиотеку .NET Interop Sample Library. Мы будем использовать эту библиотеку для построения всех демонстрационных приложений в этой статье." + Environment.NewLine +
                Environment.NewLine +
                "Библиотека .NET Interop Sample Library состоит из множества компонентов и демонстрационных приложений. Мы не будем подробно останавливаться на каждом из них. В данном случае нам важно, что в ее состав входят проекты «Vista Bridge Sample Library» и «Windows7.DesktopIntegration»." + Environment.NewLine +
                Environment.NewLine +
                "В составе проекта «Windows7.DesktopIntegration» есть класс WindowsFormsExtensions. Этот класс реализует набор методов-расширений для формы Windows Forms. К сожалению, на момент написания статьи в этом классе не было реализована поддержка WPF-приложений. Однако этот недочет очень просто исправить самостоятельно. Все, что потребуется сделать в этом случае – это изменить способ получения описателя (handle) окна." + Environment.NewLine +
                "Progress Bar" + Environment.NewLine, messages);
        }
    }
}
