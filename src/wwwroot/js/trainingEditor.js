// Editor de entrenamientos: atajos del textarea y posición del cursor, para los componentes de Blazor.
window.trainingEditor = {
    // Enter, Tab y Escape los resuelve el componente en lugar del navegador (una vez por elemento).
    attach(textarea, dotNetRef) {
        if (!textarea || textarea.dataset.trainingEditorAttached) return;
        textarea.dataset.trainingEditorAttached = "true";
        textarea.addEventListener("keydown", event => {
            if (textarea.readOnly) return;
            if (event.key === "Enter") {
                event.preventDefault();
                dotNetRef.invokeMethodAsync("HandleEditorEnter", textarea.selectionStart);
            } else if (event.key === "Tab") {
                event.preventDefault();
                dotNetRef.invokeMethodAsync("HandleEditorTab", textarea.selectionStart, event.shiftKey);
            } else if (event.key === "Escape") {
                event.preventDefault();
                dotNetRef.invokeMethodAsync("CloseEditorSuggestions");
            }
        });
        // La tecla soltada de Escape no llega al componente: volvería a abrir las sugerencias.
        textarea.addEventListener("keyup", event => {
            if (event.key === "Escape") event.stopPropagation();
        });
    },

    getCaretPosition(textarea) {
        return textarea ? textarea.selectionStart : 0;
    },

    // Inicio de la línea que está bajo la coordenada vertical indicada.
    getCaretPositionFromY(textarea, clientY) {
        const style = getComputedStyle(textarea);
        const lineHeight = parseFloat(style.lineHeight) || parseFloat(style.fontSize) * 1.2;
        const top = textarea.getBoundingClientRect().top + parseFloat(style.paddingTop) + parseFloat(style.borderTopWidth);
        const lines = textarea.value.split("\n");
        const line = Math.min(Math.max(Math.floor((clientY - top + textarea.scrollTop) / lineHeight), 0), lines.length - 1);
        return lines.slice(0, line).reduce((position, text) => position + text.length + 1, 0);
    },

    setCaretPosition(textarea, position) {
        textarea.focus();
        textarea.setSelectionRange(position, position);
    },

    // El cursor queda tras el texto nuevo, o en su sitio si estaba después del tramo reemplazado.
    replaceRange(textarea, start, end, text) {
        const caret = textarea.selectionEnd;
        textarea.setRangeText(text, start, end, "end");
        const moved = caret + text.length - (end - start);
        if (caret > end) textarea.setSelectionRange(moved, moved);
        textarea.focus();
        return textarea.value;
    },

    getSelection(textarea) {
        const start = textarea.selectionStart;
        const end = textarea.selectionEnd;
        return { start, end, text: textarea.value.substring(start, end) };
    },

    copyText(text) {
        return navigator.clipboard ? navigator.clipboard.writeText(text).catch(() => { }) : Promise.resolve();
    }
};

// Menús de acciones de las filas: un clic fuera cierra los que estén abiertos.
window.trainingActionMenus = {
    initialize() {
        if (this.initialized) return;
        this.initialized = true;
        document.addEventListener("click", event => {
            document.querySelectorAll("details.athlete-actions-menu[open]").forEach(menu => {
                if (!menu.contains(event.target)) menu.removeAttribute("open");
            });
        });
    }
};
