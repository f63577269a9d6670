// Stand-in for uGUI's InputField (UnityEngine.UI): focus, the text with its limits and
// validation, typing from the IMGUI key events, and the change / submit / end-edit events are
// real; the caret is kept as data (at the end of the text) and not drawn.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IUpdateSelectedHandler, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }
        protected enum EditState { Continue, Finish }

        public class SubmitEvent : UnityEvent<string> { }
        public class EndEditEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        protected string m_Text = "";
        private string originalText = "";
        private bool allowInput, shouldActivateNextUpdate, wasCanceled;
        private ContentType m_ContentType;
        private Text m_TextComponent;

        public EndEditEvent onEndEdit { get; set; } = new EndEditEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        private bool multiLine => lineType != LineType.SingleLine;
        public CharacterValidation characterValidation { get; set; }
        public bool readOnly { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public bool customCaretColor { get; set; }
        public int caretWidth { get; set; } = 1;
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public int caretPosition { get; set; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }

        public Text textComponent
        {
            get => m_TextComponent;
            set { m_TextComponent = value; UpdateLabel(); }
        }

        /// <summary>
        /// Sets only characterValidation here, whereas uGUI's setter also sets lineType, inputType
        /// and keyboardType (for example single line for the number kinds).
        /// </summary>
        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                characterValidation = value switch
                {
                    ContentType.IntegerNumber or ContentType.Pin => CharacterValidation.Integer,
                    ContentType.DecimalNumber => CharacterValidation.Decimal,
                    ContentType.Alphanumeric => CharacterValidation.Alphanumeric,
                    ContentType.Name => CharacterValidation.Name,
                    ContentType.EmailAddress => CharacterValidation.EmailAddress,
                    _ => CharacterValidation.None,
                };
            }
        }

        public bool isFocused => allowInput;

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (m_Text == value) return;
            if (!multiLine) value = value.Replace("\n", "").Replace("\t", "");
            if (characterValidation != CharacterValidation.None)
            {
                var sb = new System.Text.StringBuilder();
                foreach (char c in value)
                {
                    char v = Validate(sb.ToString(), sb.Length, c);
                    if (v != 0) sb.Append(v);
                }
                value = sb.ToString();
            }
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            m_Text = value;
            caretPosition = selectionAnchorPosition = selectionFocusPosition = Mathf.Min(caretPosition, m_Text.Length);
            if (sendCallback) onValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        /// <summary>The character if it may go at pos of text, else 0 (Unity's rules for the
        /// number and alphanumeric kinds; the others pass).</summary>
        protected char Validate(string text, int pos, char ch)
        {
            switch (characterValidation)
            {
                case CharacterValidation.Integer:
                case CharacterValidation.Decimal:
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && pos == 0 && !text.Contains('-')) return ch;
                    if ((ch == '.' || ch == ',') && characterValidation == CharacterValidation.Decimal && !text.Contains('.') && !text.Contains(',')) return ch;
                    return (char)0;
                case CharacterValidation.Alphanumeric:
                    return char.IsLetterOrDigit(ch) && ch < 128 ? ch : (char)0;
                default:
                    return ch;
            }
        }

        public void ActivateInputField()
        {
            // There is no check of the Text's font here, which uGUI also requires before it
            // activates.
            if (m_TextComponent == null || !IsActive() || !IsInteractable()) return;
            shouldActivateNextUpdate = true;
        }

        private void ActivateInputFieldInternal()
        {
            var es = EventSystem.current;
            if (es == null) return;
            if (es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
            allowInput = true;
            originalText = text;
            wasCanceled = false;
            // The caret goes to the end with nothing selected, while uGUI by default selects all
            // the text when the field gains focus.
            caretPosition = selectionAnchorPosition = selectionFocusPosition = m_Text.Length;
            UpdateLabel();
        }

        public void DeactivateInputField()
        {
            if (!allowInput) return;
            allowInput = false;
            if (m_TextComponent != null && IsInteractable())
            {
                if (wasCanceled) text = originalText;
                caretPosition = selectionAnchorPosition = selectionFocusPosition = 0;
                onEndEdit.Invoke(m_Text);
            }
            UpdateLabel();
        }

        protected virtual void LateUpdate()
        {
            if (!shouldActivateNextUpdate) return;
            shouldActivateNextUpdate = false;
            if (!isFocused) ActivateInputFieldInternal();
        }

        protected override void OnDisable()
        {
            shouldActivateNextUpdate = false;
            DeactivateInputField();
            base.OnDisable();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused) shouldActivateNextUpdate = true;
        }

        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!isFocused) return;
            var e = new Event();
            bool consumed = false;
            while (Event.PopEvent(e))
            {
                if (e.rawType != EventType.KeyDown) continue;
                consumed = true;
                if (KeyPressed(e) == EditState.Finish) { DeactivateInputField(); break; }
            }
            if (consumed) UpdateLabel();
            eventData.Use();
        }

        /// <summary>
        /// Only Backspace, Return, KeypadEnter and Escape act as keys here; arrows, Delete, Home,
        /// End and Ctrl shortcuts such as copy and paste, which uGUI handles, fall through to their
        /// character or are dropped.
        /// </summary>
        protected EditState KeyPressed(Event evt)
        {
            switch (evt.keyCode)
            {
                case KeyCode.Backspace:
                    // Drops the last character rather than the one before the caret or the
                    // selected range, as uGUI does.
                    if (!readOnly && m_Text.Length > 0) text = m_Text.Substring(0, m_Text.Length - 1);
                    return EditState.Continue;
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    if (lineType != LineType.MultiLineNewline)
                    {
                        onSubmit.Invoke(m_Text);
                        return EditState.Finish;
                    }
                    break;
                case KeyCode.Escape:
                    wasCanceled = true;
                    return EditState.Finish;
            }
            char c = evt.character;
            if (!multiLine && (c == '\t' || c == '\r' || c == '\n')) return EditState.Continue;
            if (c == '\r' || c == 3) c = '\n';
            if (c != 0) Append(c);
            return EditState.Continue;
        }

        protected virtual void Append(string input)
        {
            if (readOnly) return;
            foreach (char c in input ?? "") Append(c);
        }

        /// <summary>
        /// Adds to the end of the text whatever the caret or selection, where uGUI inserts at the
        /// caret and replaces a selected range.
        /// </summary>
        protected virtual void Append(char input)
        {
            if (readOnly) return;
            if (characterLimit > 0 && m_Text.Length >= characterLimit) return;
            if (characterValidation != CharacterValidation.None && Validate(m_Text, m_Text.Length, input) == 0) return;
            text = m_Text + input;
            caretPosition = selectionAnchorPosition = selectionFocusPosition = m_Text.Length;
        }

        public void SelectAll()
        {
            selectionAnchorPosition = 0;
            caretPosition = selectionFocusPosition = m_Text.Length;
        }

        protected void UpdateLabel()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = contentType == ContentType.Password ? new string('*', m_Text.Length) : m_Text;
            if (placeholder != null) placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }
    }
}
