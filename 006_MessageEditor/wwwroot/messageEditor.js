// The message editor's script. It loads after BlazorMonaco's jsInterop.js and adds to
// window.blazorMonaco.editor the functions MyEditor and the bridge's MonacoEditor call. Every
// function takes the editor id first and finds the editor through BlazorMonaco's holder list.
(function () {
    const bm = window.blazorMonaco.editor;
    const holder = id => bm.getEditorHolder(id);
    const editorOf = id => bm.getEditor(id);
    const stateOf = id => {
        const h = holder(id);
        return h.messageEditor ??= { tokens: [], pills: null, hover: null, pointer: null, completion: null, enter: null };
    };
    const mouseEvents = ['OnMouseDown', 'OnMouseMove', 'OnMouseLeave', 'OnContextMenu'];
    const pillRemoveClass = 'text-variable-pill__remove';

    function send(id, eventName, payload) {
        const h = bm.getEditorHolder(id, true);
        if (h != null) {
            h.dotnetRef.invokeMethodAsync('EventCallback', eventName, JSON.stringify(payload)).catch(() => { });
        }
    }

    function offsetRange(model, start, end) {
        const a = model.getPositionAt(start), b = model.getPositionAt(end);
        return new monaco.Range(a.lineNumber, a.column, b.lineNumber, b.column);
    }

    function serializeTarget(t) {
        if (t == null) return null;
        return {
            type: t.type, position: t.position, range: t.range, mouseColumn: t.mouseColumn,
            detail: t.detail && typeof t.detail === 'object' ? { isAfterLines: !!t.detail.isAfterLines } : null,
            outsidePosition: t.outsidePosition, outsideDistance: t.outsideDistance
        };
    }

    // A Monaco mouse event with the DOM event's own fields, which JSON.stringify of the event drops.
    function serializeMouse(e, extra) {
        const m = e.event, be = m.browserEvent || {};
        return {
            event: {
                browserEvent: Object.assign({
                    button: be.button, buttons: be.buttons, clientX: be.clientX, clientY: be.clientY,
                    offsetX: be.offsetX, offsetY: be.offsetY, pageX: be.pageX, pageY: be.pageY
                }, extra),
                leftButton: m.leftButton, middleButton: m.middleButton, rightButton: m.rightButton, buttons: m.buttons,
                posx: m.posx, posy: m.posy, ctrlKey: m.ctrlKey, shiftKey: m.shiftKey, altKey: m.altKey, metaKey: m.metaKey,
                timestamp: m.timestamp
            },
            target: serializeTarget(e.target)
        };
    }

    function serializeDrag(editor, de) {
        const target = editor.getTargetAtClientPoint(de.clientX, de.clientY);
        const dt = de.dataTransfer;
        return {
            type: de.type, detail: de.detail, screenX: de.screenX, screenY: de.screenY, clientX: de.clientX, clientY: de.clientY,
            offsetX: de.offsetX, offsetY: de.offsetY, pageX: de.pageX, pageY: de.pageY, button: de.button, buttons: de.buttons,
            ctrlKey: de.ctrlKey, shiftKey: de.shiftKey, altKey: de.altKey, metaKey: de.metaKey,
            dataTransfer: dt ? {
                dropEffect: dt.dropEffect, effectAllowed: dt.effectAllowed, types: Array.from(dt.types || []),
                files: Array.from(dt.files || []).map(f => f.name),
                items: Array.from(dt.items || []).map(i => ({ kind: i.kind, type: i.type }))
            } : null,
            editorPosition: target && target.position ? target.position : null
        };
    }

    function tokenAtOffset(tokens, offset, includeEnd) {
        return tokens.find(t => offset >= t.startOffset && (offset < t.endOffset || (includeEnd && offset === t.endOffset))) || null;
    }

    function pillElementAt(id, clientX, clientY) {
        const editor = editorOf(id);
        const element = document.elementFromPoint(clientX, clientY);
        const pill = element && element.closest ? element.closest('.text-variable-pill') : null;
        return pill && editor.getDomNode().contains(pill) ? pill : null;
    }

    function pillTokenAt(id, clientX, clientY) {
        if (pillElementAt(id, clientX, clientY) == null) return null;
        const editor = editorOf(id), target = editor.getTargetAtClientPoint(clientX, clientY);
        if (target == null || target.position == null) return null;
        const offset = editor.getModel().getOffsetAt(target.position);
        return tokenAtOffset(stateOf(id).tokens, offset, true);
    }

    function renderPills(id, tokens) {
        const editor = editorOf(id), model = editor.getModel(), st = stateOf(id);
        st.tokens = (tokens || []).map(t => ({ startOffset: t.startOffset, endOffset: t.endOffset, cssClass: t.cssClass, expression: t.expression }));
        st.pills ??= editor.createDecorationsCollection();
        const removable = st.pointer != null && st.pointer.removeAffordance;
        st.pills.set(st.tokens.filter(t => t.endOffset > t.startOffset).map(t => {
            return {
                range: offsetRange(model, t.startOffset, t.endOffset),
                options: {
                    inlineClassName: 'text-variable-pill text-variable-pill--' + (t.cssClass || 'unknown'),
                    afterContentClassName: removable ? pillRemoveClass : null,
                    stickiness: monaco.editor.TrackedRangeStickiness.NeverGrowsWhenTypingAtEdges
                }
            };
        }));
    }

    let completionProvider = null;
    const completionEditors = new Map();

    function ensureCompletionProvider() {
        if (completionProvider != null) return;
        completionProvider = monaco.languages.registerCompletionItemProvider('*', {
            provideCompletionItems: async function (model, position) {
                for (const [id, dotNetRef] of completionEditors) {
                    const editor = bm.getEditor(id, true);
                    if (editor == null || editor.getModel() !== model) continue;
                    const result = await dotNetRef.invokeMethodAsync('ProvideCompletionItemsAsync', position.lineNumber, position.column);
                    if (result == null || result.replaceRange == null || !result.items || result.items.length === 0) return { suggestions: [] };
                    const r = result.replaceRange;
                    const range = new monaco.Range(r.startLineNumber, r.startColumn, r.endLineNumber, r.endColumn);
                    // Every item matches what is already typed in the range, so the list shows whole; being
                    // incomplete, it is asked for again as the user types on.
                    const typed = model.getValueInRange(new monaco.Range(range.startLineNumber, range.startColumn, position.lineNumber, position.column));
                    const kinds = monaco.languages.CompletionItemKind;
                    return {
                        incomplete: true,
                        suggestions: result.items.map(item => ({
                            label: { label: item.label || item.value, description: item.description || undefined },
                            kind: kinds[item.kind] ?? kinds.Value,
                            insertText: item.value,
                            insertTextRules: item.isSnippet ? monaco.languages.CompletionItemInsertTextRule.InsertAsSnippet : undefined,
                            detail: item.detail || result.title || undefined,
                            sortText: item.sortText || undefined,
                            preselect: item.preselect,
                            filterText: typed,
                            range: range
                        }))
                    };
                }
                return { suggestions: [] };
            }
        });
    }

    Object.assign(bm, {
        // Bridge: listeners for MonacoEditor, after BlazorMonaco created the editor.
        initBridge: function (id, settings) {
            const editor = editorOf(id), container = document.getElementById(id);
            if (settings.dimension && container) {
                container.style.width = settings.dimension.width + 'px';
                container.style.height = settings.dimension.height + 'px';
                editor.layout();
            }
            for (const name of settings.events || []) {
                if (mouseEvents.includes(name)) {
                    const subscribe = { OnMouseDown: 'onMouseDown', OnMouseMove: 'onMouseMove', OnMouseLeave: 'onMouseLeave', OnContextMenu: 'onContextMenu' }[name];
                    editor[subscribe](e => send(id, name, serializeMouse(e)));
                } else if (name === 'OnDidDispose') {
                    // Sent through the bridge, which does not fail when the page is already gone.
                    editor.onDidDispose(() => send(id, name, {}));
                } else if (name === 'OnPasteText') {
                    editor.onDidPaste(e => send(id, name, { text: editor.getModel().getValueInRange(e.range), range: e.range }));
                } else {
                    bm.setEventListener(id, name);
                }
            }
            if (settings.nativeDrag && container) {
                const drag = (name, de) => {
                    const args = serializeDrag(editor, de);
                    send(id, name, args);
                    if (name === 'OnDragOver' && settings.routeDragOverToMouseMove) {
                        const target = editor.getTargetAtClientPoint(de.clientX, de.clientY);
                        send(id, 'OnMouseMove', {
                            event: {
                                browserEvent: { button: 0, clientX: de.clientX, clientY: de.clientY, offsetX: de.offsetX, offsetY: de.offsetY, syntheticDragMouseMove: true },
                                leftButton: false, middleButton: false, rightButton: false, posx: de.pageX, posy: de.pageY,
                                ctrlKey: de.ctrlKey, shiftKey: de.shiftKey, altKey: de.altKey, metaKey: de.metaKey, timestamp: Date.now()
                            },
                            target: serializeTarget(target)
                        });
                    }
                };
                // Captured before Monaco's own drop handling, which would insert the dropped text itself.
                container.addEventListener('dragover', de => { de.preventDefault(); de.stopPropagation(); drag('OnDragOver', de); }, true);
                container.addEventListener('dragleave', de => drag('OnDragLeave', de), true);
                container.addEventListener('drop', de => { de.preventDefault(); de.stopPropagation(); drag('OnDrop', de); }, true);
            }
            if (settings.semanticWrapProfile) {
                bm.updateIntegrationSoupSemanticWrap(id, settings.semanticWrapProfile, settings.semanticWrapDelimiter, 'on', null, null);
            }
        },

        // Word wrap per profile: HL7 breaks after '|', CSV after its delimiter.
        updateIntegrationSoupSemanticWrap: function (id, profile, delimiter, wordWrap, breakAfter, breakBefore) {
            const options = { wordWrap: wordWrap || 'off' };
            const after = breakAfter ?? (profile === 'csv' ? delimiter : null);
            if (after != null) options.wordWrapBreakAfterCharacters = after;
            if (breakBefore != null) options.wordWrapBreakBeforeCharacters = breakBefore;
            editorOf(id).updateOptions(options);
            stateOf(id).semanticWrap = { profile: profile || '', delimiter: delimiter || '' };
            return true;
        },

        getTextSelectionOffsets: function (id) {
            const editor = editorOf(id), model = editor.getModel(), s = editor.getSelection();
            return { start: model.getOffsetAt(s.getStartPosition()), end: model.getOffsetAt(s.getEndPosition()) };
        },

        setTextSelectionOffsets: function (id, start, end) {
            const editor = editorOf(id), model = editor.getModel();
            const a = model.getPositionAt(start), b = model.getPositionAt(end);
            editor.setSelection(new monaco.Selection(a.lineNumber, a.column, b.lineNumber, b.column));
        },

        insertText: function (id, text) {
            const editor = editorOf(id);
            editor.executeEdits('messageEditor', [{ range: editor.getSelection(), text: text, forceMoveMarkers: true }]);
        },

        // Replaces [start, end) with text. atomicUndo makes the edit one undo step; selectionAfter is
        // [startLine, startColumn, endLine, endColumn], else the caret goes after the new text.
        replaceTextByOffset: function (id, start, end, text, focus = true, atomicUndo = false, selectionAfter = null) {
            const editor = editorOf(id), model = editor.getModel();
            const range = offsetRange(model, start, end);
            if (atomicUndo) editor.pushUndoStop();
            editor.executeEdits('messageEditor', [{ range: range, text: text, forceMoveMarkers: true }], () => {
                if (selectionAfter && selectionAfter.length === 4) {
                    return [new monaco.Selection(selectionAfter[0], selectionAfter[1], selectionAfter[2], selectionAfter[3])];
                }
                const caret = model.getPositionAt(start + text.length);
                return [new monaco.Selection(caret.lineNumber, caret.column, caret.lineNumber, caret.column)];
            });
            if (atomicUndo) editor.pushUndoStop();
            if (focus) editor.focus();
        },

        // Enter always types a line break, whatever the suggest widget shows.
        setReliableMultilineEnter: function (id, enabled) {
            const editor = editorOf(id), st = stateOf(id);
            if (st.enter) { st.enter.dispose(); st.enter = null; }
            if (enabled) {
                st.enter = editor.onKeyDown(e => {
                    if (e.keyCode !== monaco.KeyCode.Enter || e.ctrlKey || e.altKey || e.metaKey || e.shiftKey) return;
                    e.preventDefault();
                    e.stopPropagation();
                    editor.trigger('messageEditor', 'hideSuggestWidget', {});
                    editor.trigger('keyboard', 'type', { text: '\n' });
                });
            }
            return true;
        },

        applyExpressionPillStyles: function (id, tokens) {
            renderPills(id, tokens);
        },

        clearTextVariablePills: function (id) {
            const st = stateOf(id);
            st.tokens = [];
            if (st.pills) st.pills.clear();
        },

        // Pointer activation of pills and their remove button, reported to MyEditor.
        setTextVariableExpressionPointerListener: function (id, dotNetRef, enabled, nativePointerActivation, removeAffordance) {
            const editor = editorOf(id), st = stateOf(id);
            if (st.pointer) st.pointer.listener.dispose();
            st.pointer = null;
            if (!enabled || dotNetRef == null) return;
            const pointer = { removeAffordance: removeAffordance, nativePointerActivation: nativePointerActivation };
            pointer.listener = editor.onMouseDown(e => {
                const be = e.event.browserEvent;
                if (!e.event.leftButton) return;
                const onRemove = be.target && be.target.classList && be.target.classList.contains(pillRemoveClass);
                const position = e.target.position;
                const offset = position ? editor.getModel().getOffsetAt(position) : -1;
                const token = offset >= 0 ? tokenAtOffset(st.tokens, offset, onRemove || e.target.type === monaco.editor.MouseTargetType.CONTENT_TEXT) : null;
                if (onRemove && pointer.removeAffordance && token) {
                    e.event.preventDefault();
                    dotNetRef.invokeMethodAsync('OnTextVariablePillRemoveCallback', token.startOffset, token.endOffset);
                } else if (pointer.nativePointerActivation) {
                    const onPill = pillElementAt(id, be.clientX, be.clientY) != null;
                    dotNetRef.invokeMethodAsync('OnTextVariableExpressionPointerCallback', {
                        hasExpression: onPill && token != null, startOffset: token ? token.startOffset : -1, endOffset: token ? token.endOffset : -1,
                        clientX: be.clientX, clientY: be.clientY
                    });
                }
            });
            st.pointer = pointer;
            if (st.tokens.length > 0) renderPills(id, st.tokens);
        },

        isPointOverTextVariablePill: function (id, clientX, clientY) {
            return pillElementAt(id, clientX, clientY) != null;
        },

        getClientPointForEditorLocalPoint: function (id, localX, localY) {
            const editor = editorOf(id), rect = editor.getDomNode().getBoundingClientRect();
            const clientX = rect.left + localX, clientY = rect.top + localY;
            const target = editor.getTargetAtClientPoint(clientX, clientY);
            const position = target && target.position ? target.position : { lineNumber: 1, column: 1 };
            return { clientX: clientX, clientY: clientY, lineNumber: position.lineNumber, column: position.column };
        },

        getPositionAtClientPoint: function (id, clientX, clientY) {
            const target = editorOf(id).getTargetAtClientPoint(clientX, clientY);
            return target && target.position ? { lineNumber: target.position.lineNumber, column: target.position.column } : null;
        },

        getTextVariablePillTokenAtClientPoint: function (id, clientX, clientY) {
            const token = pillTokenAt(id, clientX, clientY);
            return token ? { startOffset: token.startOffset, endOffset: token.endOffset } : null;
        },

        // A drop on a pill replaces the whole pill.
        getTextVariablePillDropActivationAtClientPoint: function (id, clientX, clientY) {
            const token = pillTokenAt(id, clientX, clientY);
            return token ? { startOffset: token.startOffset, endOffset: token.endOffset, placement: 'replace' } : null;
        },

        // The viewport point just below the character at offset.
        getClientPointForOffset: function (id, offset) {
            const editor = editorOf(id), model = editor.getModel();
            const position = model.getPositionAt(Math.max(0, offset));
            const visible = editor.getScrolledVisiblePosition(position) || { left: 0, top: 0, height: 0 };
            const rect = editor.getDomNode().getBoundingClientRect();
            return { clientX: rect.left + visible.left, clientY: rect.top + visible.top + visible.height, lineNumber: position.lineNumber, column: position.column };
        },

        setMouseHoverDecorations: function (id, ranges) {
            const st = stateOf(id);
            st.hover ??= editorOf(id).createDecorationsCollection();
            st.hover.set((ranges || []).map(r => ({
                range: new monaco.Range(r.startLineNumber, r.startColumn, r.endLineNumber, r.endColumn),
                options: {
                    className: 'decorationPathMouseOverClass', inlineClassName: 'decorationPathMouseOverInlineClass',
                    glyphMarginClassName: 'decorationGlyphMarginClass', zIndex: 20
                }
            })));
        },

        isPointInsideElement: function (element, clientX, clientY) {
            if (!element || !element.getBoundingClientRect) return false;
            const r = element.getBoundingClientRect();
            return clientX >= r.left && clientX <= r.right && clientY >= r.top && clientY <= r.bottom;
        },

        registerCompletionSource: function (id, dotNetRef) {
            editorOf(id);
            completionEditors.set(id, dotNetRef);
            ensureCompletionProvider();
        },

        unregisterCompletionSource: function (id) {
            completionEditors.delete(id);
        },

        triggerSuggest: function (id) {
            editorOf(id).trigger('messageEditor', 'editor.action.triggerSuggest', {});
        },

        hideSuggestWidget: function (id) {
            editorOf(id).trigger('messageEditor', 'hideSuggestWidget', {});
        },

        isSuggestWidgetVisible: function (id) {
            return editorOf(id).getDomNode().querySelector('.suggest-widget.visible') != null;
        }
    });

    // The editor's themes and languages, defined once before the first editor is created.
    window.initThemes = function () {
        if (window.messageEditorThemesReady) return;
        window.messageEditorThemesReady = true;
        const language = (id, tokenizer) => {
            if (!monaco.languages.getLanguages().some(l => l.id === id)) monaco.languages.register({ id: id });
            monaco.languages.setMonarchTokensProvider(id, { tokenizer: tokenizer });
        };
        const variable = [/\$\{[^}]*\}/, 'variable'];
        language('hl7', { root: [variable, [/^[A-Z][A-Z0-9]{2}(?=[|]|$)/, 'keyword'], [/[|^~\\&]/, 'delimiter'], [/\d+(\.\d+)?/, 'number']] });
        language('textwithvariables', { root: [variable] });
        language('csv', { root: [[/"([^"]|"")*"/, 'string'], [/[,;\t|]/, 'delimiter'], [/-?\d+(\.\d+)?/, 'number']] });
        language('structure', { root: [[/^[^\t\r\n].*$/, 'keyword'], [/^\t\t.*$/, 'type'], [/^\t.*$/, 'identifier']] });
        monaco.editor.defineTheme('myCustomTheme', {
            base: 'vs', inherit: true,
            rules: [
                { token: 'keyword', foreground: '0b5394', fontStyle: 'bold' },
                { token: 'delimiter', foreground: '999999' },
                { token: 'variable', foreground: '6a1b9a' },
                { token: 'number', foreground: '2e7d32' },
                { token: 'type', foreground: '5d4037' }
            ],
            colors: {}
        });
    };
})();
