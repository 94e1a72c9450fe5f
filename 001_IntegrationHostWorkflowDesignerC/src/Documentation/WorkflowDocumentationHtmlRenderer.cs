/*
 * Turns a WorkflowDocument model into HTML, either as a complete page with an inline stylesheet or
 * as a body fragment for a host that supplies its own shell. The methods without options write the
 * base markup: a header, an optional project note, the flow diagram with its connection and
 * condition-group tables, then one section per part built from typed blocks and steps. The options
 * overloads call those base methods and then rewrite their output with exact string replacements
 * and regular expressions. These rewrites add the heading band, stats list, contents, anchor ids,
 * legend, narrow-screen table labels, word-break hints and, optionally, clickable variable
 * buttons. All text passes through E, and variables are written as span class var elements, which
 * the later passes search for.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

/// <summary>
/// Turns a finished <see cref="WorkflowDocument"/> into HTML text with no dependency on any UI framework, so the
/// Soup front end can reuse the same document builder, diagram renderer, and page shell.
/// </summary>
public static class WorkflowDocumentationHtmlRenderer
{
    // Toolkit tokens fall back to the documentation's own palette so the renderer stays dependency-free.
    const string DesignerCss = """

:root .wfdoc.wfdoc--designed{--bg:var(--ui-surface,#fff);--ink:var(--ui-text,#1d2733);--muted:var(--ui-text-2,#5f6b7a);--line:var(--ui-border,#dfe4ea);--soft:var(--ui-surface-2,#f5f7fa);--blue:var(--ui-info,#2f6db3);--blue-soft:var(--ui-info-soft,#e8f0fa);--green:var(--ui-success,#3f8f4a);--green-soft:var(--ui-success-soft,#e9f5ea);--orange:var(--ui-warning,#c9772b);--orange-soft:var(--ui-warning-soft,#fbefe2);max-width:920px;padding:24px 20px 48px;font-family:var(--ui-font,"Segoe UI",system-ui,sans-serif);font-size:14px;line-height:1.55}
.wfdoc--designed .wfdoc-head,.wfdoc--designed .wfdoc-contents,.wfdoc--designed .flow,.wfdoc--designed .links,.wfdoc--designed .part{min-width:0;border:1px solid var(--line);border-radius:8px;background:var(--bg)}
.wfdoc--designed .wfdoc-head{overflow:hidden;padding:0 20px 20px}
.wfdoc--designed .wfdoc-heading-band{margin:0 -20px 18px;padding:18px 20px;border-bottom:1px solid var(--line);background:var(--ui-accent-soft,var(--green-soft))}
.wfdoc--designed h1{margin-bottom:0;overflow-wrap:anywhere;font-family:var(--ui-font-display,"Segoe UI",sans-serif);font-size:28px}
.wfdoc--designed .eyebrow{margin-bottom:5px;letter-spacing:.03em;text-transform:none;font-weight:600}
.wfdoc--designed .summary{font-size:16px}
.wfdoc--designed .wfdoc-stats{display:flex;flex-wrap:wrap;gap:6px;margin:16px 0;padding:0;list-style:none}
.wfdoc--designed .wfdoc-stats li{padding:2px 9px;border:1px solid var(--line);border-radius:20px;background:var(--soft);color:var(--muted);font-size:12px}
.wfdoc--designed .wfdoc-stats strong{color:var(--ink)}
.wfdoc--designed .wfdoc-contents{margin-top:24px;padding:16px 20px}
.wfdoc--designed .wfdoc-contents h2{font-size:14px;color:var(--muted)}
.wfdoc--designed .wfdoc-contents ol{display:grid;grid-template-columns:repeat(auto-fit,minmax(185px,1fr));gap:6px 18px;margin:0;padding:0;list-style:none}
.wfdoc--designed .wfdoc-contents a{display:block;color:var(--ink);text-decoration:none;overflow-wrap:anywhere}
.wfdoc--designed .wfdoc-contents a:hover{text-decoration:underline}
.wfdoc--designed :is(a,button.var):focus-visible{outline:2px solid var(--blue);outline-offset:2px}
.wfdoc--designed :is(.flow,.links){margin-top:24px;padding:18px 20px}
.wfdoc--designed h2{font-size:19px;line-height:1.35}
.wfdoc--designed .wfdoc-legend{display:flex;flex-wrap:wrap;gap:6px 14px;margin:10px 0;color:var(--muted);font-size:12px}
.wfdoc--designed .wfdoc-legend span{display:inline-flex;align-items:center;gap:5px}
.wfdoc--designed .wfdoc-legend span:before{content:"";width:10px;height:10px;border:1px solid var(--green);border-radius:2px;background:var(--green-soft)}
.wfdoc--designed .wfdoc-legend .receiver:before{border-color:var(--blue);background:var(--blue-soft)}
.wfdoc--designed .wfdoc-legend .filter:before{border-color:var(--violet);background:var(--violet-soft);clip-path:polygon(25% 0,75% 0,100% 50%,75% 100%,25% 100%,0 50%)}
.wfdoc--designed .wfdoc-legend .response:before{border-color:var(--orange);background:var(--orange-soft)}
.wfdoc--designed .flow figure{padding:12px;overflow-x:auto}
.wfdoc--designed .logicfig{overflow-x:auto}
.wfdoc--designed :is(.flow,.logicfig) svg{width:100%;height:auto;min-width:var(--wfdoc-diagram-min-width);max-width:none}
.wfdoc--designed .dir{border-radius:20px;color:var(--blue);border-color:var(--blue);background:var(--blue-soft);text-transform:none}
.wfdoc--designed .dir-out{color:var(--green);border-color:var(--green);background:var(--green-soft)}
.wfdoc--designed .part{margin-top:24px;padding:20px;scroll-margin-top:12px}
.wfdoc--designed .part>h2{margin:-20px -20px 18px;padding:14px 16px;border-bottom:1px solid var(--line);background:var(--green-soft)}
.wfdoc--designed .receiver>h2{background:var(--blue-soft)}
.wfdoc--designed .response>h2{background:var(--orange-soft)}
.wfdoc--designed .sender>h2{background:var(--violet-soft)}
.wfdoc--designed .disabled>h2{background:var(--soft)}
.wfdoc--designed .badge{text-transform:uppercase}
.wfdoc--designed .part-title{flex:1;min-width:110px;overflow-wrap:anywhere}
.wfdoc--designed h3{font-size:14px;letter-spacing:0;text-transform:none;color:var(--ink)}
.wfdoc--designed .facts{grid-template-columns:minmax(100px,30%) minmax(0,1fr)}
.wfdoc--designed :is(.facts dt,.facts dd,.map td,.map th){padding:7px 10px}
.wfdoc--designed table.map{table-layout:fixed;font-size:14px}
.wfdoc--designed .map th{font-size:11px;letter-spacing:.02em}
.wfdoc--designed{container:workflow-document / inline-size}
.wfdoc.wfdoc--designed :is(.facts dt,.facts dd,.map td,.map th,.part-title,.wfdoc-contents a,h1,.var){overflow-wrap:normal;word-break:normal}
.wfdoc--designed :is(.var,code){white-space:normal}
.wfdoc--designed :is(code,pre,.lit,.wfdoc-token){overflow-wrap:anywhere;word-break:normal}
@container workflow-document (max-width:520px){
    .wfdoc--designed .facts{grid-template-columns:minmax(0,1fr)}
    .wfdoc--designed .facts dd{border-top:0}
    .wfdoc--designed .map thead{position:absolute;width:1px;height:1px;overflow:hidden;clip-path:inset(50%)}
    .wfdoc--designed .map,.wfdoc--designed .map tbody,.wfdoc--designed .map tr{display:block}
    .wfdoc--designed .map tr+tr{border-top:1px solid var(--line)}
    .wfdoc--designed .map td{display:block;width:auto!important;border:0}
    .wfdoc--designed .map td:before{display:block;margin-bottom:2px;content:attr(data-wfdoc-label);color:var(--muted);font-size:11px;font-weight:600}
}
.wfdoc--designed .var{color:var(--violet);background:var(--violet-soft);border:1px solid var(--violet);border-radius:5px;font:inherit;font-size:.93em}
.wfdoc--designed button.var{cursor:pointer;display:inline;padding:0 5px;min-height:0;min-width:0;box-shadow:none;vertical-align:baseline}
.wfdoc--designed button.var:hover{text-decoration:underline}
.wfdoc--designed .rule{padding:2px 16px 10px;border:1px solid var(--violet);border-radius:8px}
.wfdoc--designed .group,.wfdoc--designed .group.each{border:1px solid var(--line);border-radius:8px;overflow:hidden}
.wfdoc--designed .note{background:var(--note);border-color:var(--note-line)}
@media(prefers-color-scheme:dark){:root:not(.soup-theme-light) .wfdoc.wfdoc--designed{--bg:#171c22;--ink:#e6eaef;--muted:#9aa6b4;--line:#323b46;--soft:#1f262e;--blue:#6aa5e6;--blue-soft:#1d2c3f;--green:#6dbd77;--green-soft:#1c2f20;--orange:#e3a15f;--orange-soft:#33271a}}
:root.soup-theme-dark .wfdoc.wfdoc--designed{--bg:var(--ui-surface,#171c22);--ink:var(--ui-text,#e6eaef);--muted:var(--ui-text-2,#9aa6b4);--line:var(--ui-border,#323b46);--soft:var(--ui-surface-2,#1f262e);--blue:var(--ui-info,#6aa5e6);--blue-soft:var(--ui-info-soft,#1d2c3f);--green:var(--ui-success,#6dbd77);--green-soft:var(--ui-success-soft,#1c2f20);--orange:var(--ui-warning,#e3a15f);--orange-soft:var(--ui-warning-soft,#33271a)}
:root .wfdoc.wfdoc--designed.wfdoc--plain{--bg:#fff;--ink:#202832;--muted:#5c6672;--line:#d7dce2;--soft:#f4f5f7;--blue:#385c7e;--blue-soft:#eef5fc;--green:#5c6672;--green-soft:#f4f5f7;--orange:#5c6672;--orange-soft:#f4f5f7;--violet:#385c7e;--violet-soft:#eef5fc;--note:#eef5fc;--note-line:#cbddec;--ui-surface:#fff;--ui-text:#202832;--ui-text-2:#5c6672;--ui-border:#d7dce2;--ui-info-soft:#eef5fc;--ui-info-border:#cbddec;--ui-warning-soft:#eef5fc;--ui-warning-border:#cbddec;color-scheme:light}
.wfdoc--plain .wfdoc-heading-band{background:var(--bg)}
.wfdoc--plain .part>h2{background:var(--soft)}
.wfdoc.wfdoc--plain .num{height:auto;min-width:0;padding:0;background:none;color:var(--ink);border-radius:0;font-size:inherit}
.wfdoc.wfdoc--plain .num:after{content:"."}
.wfdoc--plain .wfdoc-stats li,.wfdoc--plain .badge,.wfdoc--plain .dir{border-radius:4px;background:var(--soft);border-color:var(--line);color:var(--muted)}
.wfdoc--plain .wfdoc-legend{display:none}
.wfdoc--plain .flow figure{background:var(--bg)}
.wfdoc--plain :is(.d-node,.d-receiver,.d-response,.d-variables,.d-decision,.d-step,.d-loop,.d-stop){fill:var(--bg);stroke:var(--muted)}
.wfdoc--plain .d-branch{stroke:var(--muted)}
.wfdoc--plain .var{padding:0 1px;border:0;border-radius:0;background:transparent;color:var(--ink);font-family:var(--ui-font-mono,Consolas,monospace);font-size:inherit}
.wfdoc.wfdoc--designed.wfdoc--plain :is(.var,button.var){display:inline;margin:0;padding:0;border:0;background:transparent;color:var(--ink);line-height:inherit;font-family:var(--ui-font-mono,Consolas,monospace);font-size:1em;font-weight:400;text-align:left;white-space:normal;overflow-wrap:normal;word-break:normal}
.wfdoc--plain .rule{border-color:var(--note-line);background:var(--blue-soft);border-radius:4px}
.wfdoc--plain .rule h3{color:var(--ink)}
.wfdoc--plain :is(.group-head,.group.each>.group-head){background:var(--soft)}
:root .wfdoc-page--designed,:root .wfdoc-page--designed .wfdoc.wfdoc--designed:not(.wfdoc--plain){--bg:#fff;--ink:#1d2733;--muted:#5f6b7a;--line:#dfe4ea;--soft:#f5f7fa;--blue:#2f6db3;--blue-soft:#e8f0fa;--green:#3f8f4a;--green-soft:#e9f5ea;--orange:#c9772b;--orange-soft:#fbefe2;--violet:#6b55b5;--violet-soft:#efecfa;--note:#fff8e1;--note-line:#e9cf7a;--ui-accent-soft:#e9f5ea;--ui-warning-soft:#fff8e1;--ui-warning-border:#e9cf7a;--ui-text:#1d2733;color-scheme:light}
.wfdoc-page--designed{background:#fff;color:#1d2733}
.wfdoc-page:has(>.wfdoc--plain){background:#fff;color-scheme:light}
@media print{
    :root:has(.wfdoc--designed),:root:has(.wfdoc--designed) body{background:#fff!important;color-scheme:light}
    :root .wfdoc.wfdoc--designed:not(.wfdoc--plain){--bg:#fff;--ink:#1d2733;--muted:#5f6b7a;--line:#dfe4ea;--soft:#f5f7fa;--blue:#2f6db3;--blue-soft:#e8f0fa;--green:#3f8f4a;--green-soft:#e9f5ea;--orange:#c9772b;--orange-soft:#fbefe2;--violet:#6b55b5;--violet-soft:#efecfa;--note:#fff8e1;--note-line:#e9cf7a;--ui-accent-soft:#e9f5ea;--ui-warning-soft:#fff8e1;--ui-warning-border:#e9cf7a;--ui-text:#1d2733;color-scheme:light}
}
@media print{:root:has(#workflow-designer-main-view .wfdoc--plain),:root:has(#workflow-designer-main-view .wfdoc--plain) body{background:#fff!important;color-scheme:light}.wfdoc--designed .flow{break-inside:avoid}.wfdoc--designed{print-color-adjust:exact;-webkit-print-color-adjust:exact}.wfdoc--designed :is(h1,h2,h3){break-after:avoid}.wfdoc--designed .part{break-inside:auto}.wfdoc--designed :is(.map tr,.note){break-inside:avoid}.wfdoc--designed .wfdoc-head{break-inside:avoid}}

""";

    /// <summary>
    /// Base stylesheet, used alone by Render(WorkflowDocument) and StyleSheet and placed first by
    /// GetStyleSheet. All colours live in custom properties on .wfdoc and .wfdoc-page, so the dark
    /// media query and the two root theme-class rules only swap values. The theme-class selectors
    /// are more specific than the plain .wfdoc rule, so a theme class on the root element overrides
    /// the operating system's colour preference for .wfdoc. Class names such as part, num, map,
    /// var, rule and group match the markup the render methods below emit.
    /// </summary>
    private const string Css = """
.wfdoc,.wfdoc-page{--bg:#fff;--ink:#1d2733;--muted:#5f6b7a;--line:#dfe4ea;--soft:#f5f7fa;--blue:#2f6db3;--blue-soft:#e8f0fa;--green:#3f8f4a;--green-soft:#e9f5ea;--orange:#c9772b;--orange-soft:#fbefe2;--violet:#6b55b5;--violet-soft:#efecfa;--note:#fff8e1;--note-line:#e9cf7a}
@media (prefers-color-scheme:dark){.wfdoc,.wfdoc-page{--bg:#171c22;--ink:#e6eaef;--muted:#9aa6b4;--line:#323b46;--soft:#1f262e;--blue:#6aa5e6;--blue-soft:#1d2c3f;--green:#6dbd77;--green-soft:#1c2f20;--orange:#e3a15f;--orange-soft:#33271a;--violet:#a493e6;--violet-soft:#26223a;--note:#2e2a19;--note-line:#6d5f2a}}
:root.soup-theme-light .wfdoc{--bg:#fff;--ink:#1d2733;--muted:#5f6b7a;--line:#dfe4ea;--soft:#f5f7fa;--blue:#2f6db3;--blue-soft:#e8f0fa;--green:#3f8f4a;--green-soft:#e9f5ea;--orange:#c9772b;--orange-soft:#fbefe2;--violet:#6b55b5;--violet-soft:#efecfa;--note:#fff8e1;--note-line:#e9cf7a}
:root.soup-theme-dark .wfdoc{--bg:#171c22;--ink:#e6eaef;--muted:#9aa6b4;--line:#323b46;--soft:#1f262e;--blue:#6aa5e6;--blue-soft:#1d2c3f;--green:#6dbd77;--green-soft:#1c2f20;--orange:#e3a15f;--orange-soft:#33271a;--violet:#a493e6;--violet-soft:#26223a;--note:#2e2a19;--note-line:#6d5f2a}
.wfdoc-page{margin:0;background:var(--bg)}
.wfdoc{max-width:880px;margin:0 auto;padding:40px 24px 64px;background:var(--bg);color:var(--ink);font:15px/1.55 "Segoe UI",system-ui,-apple-system,Helvetica,Arial,sans-serif;text-align:left}
.wfdoc *{box-sizing:border-box}
.wfdoc .eyebrow{margin:0;color:var(--muted);font-size:12px;letter-spacing:.08em;text-transform:uppercase}
.wfdoc h1{margin:4px 0 12px;color:var(--ink);font-size:30px;line-height:1.2;font-weight:650}
.wfdoc .summary{margin:0 0 12px;font-size:17px}
.wfdoc .meta{margin:12px 0 0;color:var(--muted);font-size:12.5px}
.wfdoc h2{display:flex;align-items:center;flex-wrap:wrap;gap:10px;margin:0 0 8px;color:var(--ink);font-size:20px;font-weight:650}
.wfdoc h3{margin:22px 0 6px;font-size:13px;letter-spacing:.04em;text-transform:uppercase;color:var(--muted);font-weight:650}
.wfdoc p{margin:0 0 10px}
.wfdoc .flow,.wfdoc .links{margin-top:32px}
.wfdoc .links a{color:var(--blue);text-decoration:none}.wfdoc .links a:hover{text-decoration:underline}
.wfdoc .dir{display:inline-block;min-width:30px;margin-right:4px;padding:0 6px;border-radius:4px;background:var(--soft);border:1px solid var(--line);color:var(--muted);font-size:11.5px;text-align:center;text-transform:uppercase}
.wfdoc .flow figure{margin:12px 0 0;padding:16px;border:1px solid var(--line);border-radius:10px;background:var(--soft);overflow-x:auto}
.wfdoc .flow svg{display:block;margin:0 auto;max-width:100%;height:auto}
.wfdoc .part{margin-top:36px;padding-top:24px;border-top:1px solid var(--line)}
.wfdoc .num{display:inline-flex;align-items:center;justify-content:center;min-width:30px;height:30px;padding:0 8px;border-radius:15px;background:var(--green);color:#fff;font-size:14px}
.wfdoc .receiver .num{background:var(--blue)}.wfdoc .sender .num{background:var(--violet)}.wfdoc .response .num{background:var(--orange)}
.wfdoc .badge{padding:2px 9px;border:1px solid var(--line);border-radius:10px;background:transparent;color:var(--muted);font-size:12px;font-weight:500}
.wfdoc .badge.off{border-color:var(--orange);color:var(--orange)}
.wfdoc .disabled .part-title{color:var(--muted);text-decoration:line-through}
.wfdoc .lead{font-size:16px}
.wfdoc .facts{display:grid;grid-template-columns:minmax(120px,240px) 1fr;margin:12px 0 0;border:1px solid var(--line);border-radius:8px;overflow:hidden}
.wfdoc .facts dt,.wfdoc .facts dd{margin:0;padding:7px 12px;border-top:1px solid var(--line);font-weight:400}
.wfdoc .facts dt:first-of-type,.wfdoc .facts dt:first-of-type+dd{border-top:0}
.wfdoc .facts dt{background:var(--soft);color:var(--muted)}
.wfdoc .facts dd{overflow-wrap:anywhere}
.wfdoc .caption{color:var(--muted);font-size:13.5px}
.wfdoc .rule{margin-top:18px;padding:2px 16px 10px;border-left:4px solid var(--violet);border-radius:0 8px 8px 0;background:var(--violet-soft)}
.wfdoc .rule h3{margin-top:12px;color:var(--violet)}
.wfdoc .cond{margin:0 0 8px;padding-left:20px}.wfdoc .cond li{margin:2px 0}
.wfdoc .join{margin:4px 0;color:var(--violet);font-weight:650;text-transform:uppercase;font-size:12px}
.wfdoc .setname{margin:6px 0 2px;font-weight:650}.wfdoc .setname .src{font-weight:400}
.wfdoc .drift{color:var(--orange);font-size:13.5px}
.wfdoc .otherwise{margin:0;color:var(--muted);font-size:13.5px}
.wfdoc .kw{font-weight:650}
.wfdoc code,.wfdoc pre{font-family:Consolas,"Cascadia Mono",Menlo,monospace;font-size:13px;color:var(--ink)}
.wfdoc code{padding:1px 5px;border-radius:4px;background:var(--soft);border:1px solid var(--line);white-space:nowrap}
.wfdoc code.line{white-space:normal;overflow-wrap:anywhere}
.wfdoc pre{margin:0 0 10px;padding:12px 14px;border:1px solid var(--line);border-radius:8px;background:var(--soft);white-space:pre-wrap;overflow-wrap:anywhere}
.wfdoc .var{display:inline-block;padding:0 7px;border-radius:9px;background:var(--blue-soft);color:var(--blue);font-family:inherit;font-size:.93em;line-height:1.5;white-space:nowrap}
.wfdoc pre .var,.wfdoc .lit .var,.wfdoc code .var{padding:0 3px;border-radius:4px;font-family:inherit;font-size:1em}
.wfdoc .lit{font-family:Consolas,"Cascadia Mono",Menlo,monospace;font-size:13px}
.wfdoc .name{color:var(--ink)}.wfdoc .src{color:var(--muted);font-size:13px}
.wfdoc table.map{width:100%;margin:0 0 10px;border-collapse:collapse;border:1px solid var(--line);border-radius:8px;color:var(--ink)}
.wfdoc .map th{padding:6px 12px;background:var(--soft);color:var(--muted);font-size:12px;font-weight:650;text-align:left;text-transform:uppercase;letter-spacing:.04em}
.wfdoc .map td{padding:7px 12px;border-top:1px solid var(--line);vertical-align:top;overflow-wrap:anywhere}
.wfdoc .map th:first-child,.wfdoc .map td:first-child{width:38%}
.wfdoc .map .how{color:var(--muted);font-size:13.5px}
.wfdoc .map th:nth-child(3),.wfdoc .map td:nth-child(3){width:26%;overflow-wrap:break-word}
.wfdoc .map.ends{table-layout:fixed}
.wfdoc .map.ends th:first-child,.wfdoc .map.ends td:first-child{width:28%}
.wfdoc .from+.from{margin-top:3px}
.wfdoc details.detail{margin:14px 0 0;padding:8px 14px;border:1px solid var(--line);border-radius:8px}
.wfdoc details.detail[open] summary{margin-bottom:8px}
.wfdoc .group{margin:10px 0;border:1px solid var(--line);border-left:4px solid var(--violet);border-radius:0 8px 8px 0}
.wfdoc .group.each{border-left-color:var(--orange)}
.wfdoc .group-head{padding:8px 14px;background:var(--violet-soft)}
.wfdoc .group.each>.group-head{background:var(--orange-soft)}
.wfdoc .group-head .cond{margin-top:4px}
.wfdoc .group-body{padding:10px 14px 2px}
.wfdoc .step{margin:0 0 10px}
.wfdoc .comment{padding-left:12px;border-left:3px solid var(--line);color:var(--muted);font-style:italic}
.wfdoc .note{margin-top:18px;padding:10px 16px 2px;border:1px solid var(--note-line);border-radius:8px;background:var(--note)}
.wfdoc .note-label{margin-bottom:4px;font-size:12px;font-weight:650;letter-spacing:.04em;text-transform:uppercase;color:var(--muted)}
.wfdoc details.quiet{margin:12px 0 0}.wfdoc details.quiet summary{cursor:pointer;color:var(--muted);font-size:13.5px}.wfdoc details.quiet pre{margin-top:8px}
.wfdoc .d-node{fill:var(--green-soft);stroke:var(--green);stroke-width:1.5}
.wfdoc .d-receiver{fill:var(--blue-soft);stroke:var(--blue)}.wfdoc .d-response{fill:var(--orange-soft);stroke:var(--orange)}
.wfdoc .d-variables{fill:var(--bg);stroke:var(--blue)}
.wfdoc .d-off{fill:var(--bg);stroke:var(--muted);stroke-dasharray:5 4}
.wfdoc .d-decision{fill:var(--violet-soft);stroke:var(--violet);stroke-width:1.5}
.wfdoc .d-branch{fill:none;stroke:var(--violet);stroke-width:1.2;stroke-dasharray:4 4;opacity:.7}
.wfdoc .logicfig{display:block;margin:8px 0 12px;padding:12px;border:1px solid var(--line);border-radius:10px;background:var(--soft);height:auto;max-height:none;overflow:visible}
.wfdoc .logicfig svg{display:block;margin:0 auto;max-width:100%;height:auto;max-height:none;flex:none}
.wfdoc .logicfig a{text-decoration:none}
.wfdoc .d-step{fill:var(--bg)}
.wfdoc .d-loop{fill:var(--orange-soft);stroke:var(--orange);stroke-width:1.5}
.wfdoc .d-stop{fill:var(--bg);stroke:var(--muted);stroke-width:1.5}
.wfdoc .d-edge{fill:none;stroke:var(--muted);stroke-width:1.5}
.wfdoc .d-arrow{fill:var(--muted)}
.wfdoc .d-title{fill:var(--ink);font:650 14px "Segoe UI",system-ui,sans-serif}
.wfdoc .d-sub{fill:var(--muted);font:12px "Segoe UI",system-ui,sans-serif}
.wfdoc .d-text{fill:var(--ink);font:12.5px "Segoe UI",system-ui,sans-serif}
.wfdoc .d-label{fill:var(--muted);font:11.5px "Segoe UI",system-ui,sans-serif}
.wfdoc .flow a{text-decoration:none}.wfdoc .flow a:hover .d-node,.wfdoc .flow a:hover .d-decision{stroke-width:2.5}
@media print{.wfdoc{max-width:none;padding:0}.wfdoc table.map,.wfdoc .group,.wfdoc .rule,.wfdoc .facts,.wfdoc .flow figure{break-inside:avoid}.wfdoc details.quiet{display:none}}
""";

    /// <summary>
    /// Returns the base sheet followed by the designer sheet, and the options argument is not read.
    /// The order matters: where a designer rule has the same specificity as a base rule, it wins
    /// only because it comes later. The designer sheet reads --wfdoc-diagram-min-width, which
    /// PrepareDesignerMarkup writes onto each svg tag, and the data-wfdoc-label attribute, which it
    /// writes onto each table cell for the narrow container layout at 520px and below.
    /// </summary>
    public static string GetStyleSheet(WorkflowDocumentationRenderOptions options) => Css + DesignerCss;

    /// <summary>Renders the same document used by <see cref="Render(WorkflowDocument)"/> with composable options.</summary>
    public static string Render(WorkflowDocument document, WorkflowDocumentationRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The soup-theme-light class on the root selects the light palette rules. It also disables
        // the designed dark-scheme media rule, which applies only when this class is absent. A
        // dark theme takes the soup-theme-dark class, and its body leaves out the designed page
        // class, whose rules keep the page light.
        var dark = options.DarkTheme == true;
        // The stylesheet is inlined, so the returned string is a standalone page that needs no
        // other file. Any DarkTheme value other than true gives the light root class. The title is
        // escaped like every other piece of text, and RenderBody with the same options supplies
        // the main element.
        return "<!DOCTYPE html>\n<html lang=\"en\"" + (dark ? " class=\"soup-theme-dark\"" : " class=\"soup-theme-light\"") + ">\n<head>\n<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n<title>"
            + E(document.Title) + "</title>\n<style>\n" + GetStyleSheet(options) + "</style>\n</head>\n<body class=\"wfdoc-page" + (dark ? "" : " wfdoc-page--designed") + "\">\n"
            + RenderBody(document, options) + "</body>\n</html>\n";
    }

    /// <summary>Renders only the themed body fragment, for a hosted surface that owns its document shell.</summary>
    public static string RenderBody(WorkflowDocument document, WorkflowDocumentationRenderOptions options)
    {
        var html = new StringBuilder();
        // wfdoc and wfdoc--designed are always set, and every designer rule is keyed on
        // wfdoc--designed. Plain adds wfdoc--plain, which flattens colours to greys and blues,
        // hides the diagram legend and strips the pill styling from variables.
        html.Append("<main class=\"wfdoc wfdoc--designed").Append(options.Plain ? " wfdoc--plain" : "").Append("\">\n")
            .Append(RenderHeader(document, options));
        // The overview is optional. When it is present, it becomes a note box labelled Project
        // context, split into paragraphs on blank lines by Paragraphs.
        if (document.Overview != null)
        {
            html.Append(RenderNote("Project context", document.Overview));
        }

        // The page leads with a clickable contents list, so a report with many parts can be navigated.
        html.Append(RenderContents(document, "")).Append(RenderFlow(document, "", options));

        // Sections are rendered in document order with their notes and an empty link base, so all
        // anchors are page-local. The whole document is passed along, because interactive
        // variables resolve their owners across all sections. When that option is on, each call
        // walks every section again.
        foreach (var section in document.Sections)
        {
            html.Append(RenderSection(section, true, "", options, document));
        }

        return html.Append("</main>\n").ToString();
    }

    /// <summary>The designer's context header: accent-banded title plus an at-a-glance fact line.</summary>
    public static string RenderHeader(WorkflowDocument document, WorkflowDocumentationRenderOptions options)
    {
        // Reuses the plain header and edits its text. The eyebrow paragraph and the h1 are wrapped
        // together in the heading band div. This relies on the exact markup
        // RenderHeader(WorkflowDocument) writes, including the newline after </h1>. If that markup
        // changes, the Replace calls match nothing and the band is simply absent.
        var header = RenderHeader(document)
            .Replace("<p class=\"eyebrow\">", "<div class=\"wfdoc-heading-band\"><p class=\"eyebrow\">", StringComparison.Ordinal)
            .Replace("</h1>\n", "</h1></div>\n", StringComparison.Ordinal);

        // The stats consider only receiver, activity and response sections, so sections of any
        // other kind add nothing to these counts.
        var sectionBlocks = document.Sections.Where(s => s.Kind is WorkflowDocumentSectionKind.Receiver or WorkflowDocumentSectionKind.Activity or WorkflowDocumentSectionKind.Response).ToArray();
        // Steps include every nested step inside group steps, through FlattenSteps. Blocks titled
        // Query parameters are left out, here and in SectionVariables alike.
        var steps = sectionBlocks.SelectMany(s => s.Blocks.OfType<WorkflowDocumentStepsBlock>().Where(b => b.Title != "Query parameters").SelectMany(b => FlattenSteps(b.Steps))).ToList();
        // Variables are counted by distinct name with ordinal comparison, so a name set in three
        // sections counts once, while names that differ only in case count separately. Only
        // sections that SectionVariables accepts contribute: an activity without a setting id adds
        // no variables.
        var variables = sectionBlocks.SelectMany(SectionVariables).Select(v => v.Name).Distinct(StringComparer.Ordinal).Count();
        // The filter count is the number of condition rows over all groups of every condition
        // block. For example, one block whose groups hold 2 and 3 rows gives 5. Conditions held by
        // When group steps are not counted here.
        var filters = sectionBlocks.SelectMany(s => s.Blocks.OfType<WorkflowDocumentConditionBlock>()).Sum(b => b.Condition.Groups.Sum(g => g.Rows.Count));
        // The singular label is used only for exactly 1, so zero reads in the plural, for example
        // 0 receivers. Counts are formatted with the invariant culture.
        static string stat(int count, string one, string many) => "<li><strong>" + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</strong> " + (count == 1 ? one : many) + "</li>";
        // A group step counts as two transformer rows and any other step as one. For example, a
        // When block holding three assignments gives 2 + 3 = 5. The receiver and activity counts
        // come straight from the filtered sections, so response sections feed the variable, row
        // and filter counts but have no count of their own.
        var facts = "<ul class=\"wfdoc-stats\" aria-label=\"At a glance\">"
            + stat(sectionBlocks.Count(s => s.Kind == WorkflowDocumentSectionKind.Receiver), "receiver", "receivers")
            + stat(sectionBlocks.Count(s => s.Kind == WorkflowDocumentSectionKind.Activity), "activity", "activities")
            + stat(variables, "variable", "variables")
            + stat(steps.Sum(step => step is WorkflowDocumentGroupStep ? 2 : 1), "transformer row", "transformer rows")
            + stat(filters, "filter condition", "filter conditions")
            + "</ul>\n";
        // The base header writes exactly one meta paragraph, so the stats list appears once,
        // between the summary and the meta line. This also depends on the exact base markup.
        return header.Replace("<p class=\"meta\">", facts + "<p class=\"meta\">", StringComparison.Ordinal);
    }

    /// <summary>Renders a clickable table of contents linking to every part section, connection and condition group.</summary>
    public static string RenderContents(WorkflowDocument document, string linkBase)
    {
        // Links are built as linkBase, a hash sign and the anchor, each escaped. An empty linkBase
        // gives in-page links such as #wfdoc-flow.
        var html = new StringBuilder("<nav class=\"wfdoc-contents\" aria-label=\"Contents\"><h2>Contents</h2><ol>");
        void entry(string anchor, string title)
            => html.Append("<li><a href=\"").Append(E(linkBase)).Append('#').Append(E(anchor)).Append("\">").Append(E(title)).Append("</a></li>");

        // These fixed anchors must match the ids that the options overload of RenderFlow adds. The
        // three tests mirror the conditions under which the base RenderFlow writes each of those
        // sections, so no entry points at a missing element.
        if (document.Diagram.Count > 0)
        {
            entry("wfdoc-flow", "How a message flows");
        }

        if (document.Connections.Count > 0)
        {
            entry("wfdoc-connections", "Connections");
        }

        if (document.ConditionSets.Count > 0)
        {
            entry("wfdoc-condition-groups", "Named condition groups");
        }

        foreach (var section in document.Sections)
        {
            // Every section gets an entry, even a disabled one. It is titled with its number and
            // title, so number 3 with title Send order reads 3. Send order, and it links to the
            // section's Anchor, which RenderSection writes as the section id.
            entry(section.Anchor, section.Number + ". " + section.Title);
        }

        return html.Append("</ol></nav>\n").ToString();
    }

    /// <summary>
    /// Adds ids by matching each opening tag exactly, including the newline and the heading text,
    /// because both links sections share the same class and only their headings tell them apart.
    /// Direction badges whose text starts with In or Out gain dir-in or dir-out, and any other
    /// direction text keeps the plain dir class. PrepareDesignerMarkup runs before the legend is
    /// inserted, so the legend's markup never goes through that pass.
    /// </summary>
    public static string RenderFlow(WorkflowDocument document, string linkBase, WorkflowDocumentationRenderOptions options)
        => PrepareDesignerMarkup(RenderFlow(document, linkBase)
            .Replace("<section class=\"flow\">", "<section class=\"flow\" id=\"wfdoc-flow\">", StringComparison.Ordinal)
            .Replace("<section class=\"links\">\n<h2>Connections", "<section class=\"links\" id=\"wfdoc-connections\">\n<h2>Connections", StringComparison.Ordinal)
            .Replace("<section class=\"links\">\n<h2>Named condition groups", "<section class=\"links\" id=\"wfdoc-condition-groups\">\n<h2>Named condition groups", StringComparison.Ordinal)
            .Replace("<span class=\"dir\">In", "<span class=\"dir dir-in\">In", StringComparison.Ordinal)
            .Replace("<span class=\"dir\">Out", "<span class=\"dir dir-out\">Out", StringComparison.Ordinal))
            .Replace("<h2>How a message flows</h2>", "<h2>How a message flows</h2><div class=\"wfdoc-legend\" aria-label=\"Colors in the diagram\"><span class=\"receiver\">Receiver</span><span class=\"activity\">Activity</span><span class=\"filter\">Filter</span><span class=\"response\">Reply</span></div>", StringComparison.Ordinal);

    public static string RenderSection(WorkflowDocumentSection section, bool includeNote, string linkBase, WorkflowDocumentationRenderOptions options, WorkflowDocument document)
    {
        // The designer pass runs first, so any var spans that PrepareDesignerMarkup leaves in
        // place are still intact for the replacement below.
        var renderedSection = PrepareDesignerMarkup(RenderSection(section, includeNote, linkBase));
        // Without interactive variables, the document argument is never read and the section comes
        // back after the designer pass alone.
        if (!options.InteractiveVariables) return renderedSection;
        // Maps each variable name to the section that sets it and to whether it is a workflow
        // variable. The two passes below give each name its nearest setter at or before the
        // section being rendered.
        var definitions = new Dictionary<string, (WorkflowDocumentSection Owner, bool Workflow)>(StringComparer.Ordinal);
        // First pass: TryAdd keeps the first setter in document order. This way, a name that is
        // only set later in the workflow still resolves, to that first later setter.
        foreach (var definitionSection in document.Sections)
        {
            var owner = GetVariableOwner(document, definitionSection);
            // Sections without an owner, meaning activities without a setting id, contribute no
            // definitions.
            if (owner is null) continue;
            foreach (var variable in SectionVariables(definitionSection))
            {
                definitions.TryAdd(variable.Name, (owner, variable.Workflow));
            }
        }
        // Second pass: it walks up to and including the current section and overwrites, so the
        // last setter at or before this section wins. For example, with X set in sections 2 and 5,
        // rendering section 1 links X to 2 through the first pass, section 4 links to 2, and
        // section 6 links to 5.
        foreach (var definitionSection in document.Sections)
        {
            var owner = GetVariableOwner(document, definitionSection);
            if (owner is not null)
            {
                foreach (var variable in SectionVariables(definitionSection))
                {
                    definitions[variable.Name] = (owner, variable.Workflow);
                }
            }
            // Stops after the section being rendered, matched by Anchor. If no section has that
            // anchor, the loop runs to the end and the last setter in the whole document wins.
            if (definitionSection.Anchor == section.Anchor) break;
        }
        // Only var spans with no markup inside are matched. That is how Parts and Value write
        // variables: their text is escaped, so it contains no less-than sign.
        return Regex.Replace(renderedSection, "<span class=\"var\">([^<]*)</span>", match =>
        {
            // The span text is decoded so it compares against the raw names in the map. For
            // example, A&amp;B becomes A&B again.
            var variable = WebUtility.HtmlDecode(match.Groups[1].Value);
            // Longest names are tried first, and a match needs the exact name or the name followed
            // by a colon. With OrderId and Order defined, OrderId:Total links to OrderId,
            // Order:Total skips OrderId and links to Order, and OrderIdx matches neither, so its
            // span is returned unchanged.
            var name = definitions.Keys.OrderByDescending(n => n.Length)
                .FirstOrDefault(n => variable == n || variable.StartsWith(n + ":", StringComparison.Ordinal));
            if (name is null) return match.Value;
            var definition = definitions[name];
            // The button keeps the original escaped text as its label. It carries the matched
            // name, the owner's setting id in hyphenated D format and the workflow flag as data
            // attributes, and nothing in this class handles its clicks. The designer sheet styles
            // button.var to look like the span it replaces.
            return "<button type=\"button\" class=\"var\" data-wfdoc-variable=\"" + E(name)
                + "\" data-wfdoc-setting=\"" + E(definition.Owner.SettingId!.Value.ToString("D"))
                + "\" data-wfdoc-workflow-variable=\"" + (definition.Workflow ? "true" : "false")
                + "\" title=\"Go to where " + E(name) + " is set\">" + match.Groups[1].Value + "</button>";
        });
    }

    /// <summary>
    /// Three text passes over rendered markup: svg tags get a minimum-width variable, table cells
    /// get their column label, and long unbroken text gets break opportunities. The order matters,
    /// because the last pass must see the svg and span markup that the earlier passes produce or
    /// keep.
    /// </summary>
    static string PrepareDesignerMarkup(string html)
    {
        html = Regex.Replace(html, "<svg[^>]*>", match =>
        {
            // Only a viewBox that starts with 0 0 followed by a width is read. An svg tag without
            // one is returned unchanged, so its min-width variable stays unset.
            var width = Regex.Match(match.Value, "viewBox=\"0 0 ([0-9.]+) ");
            if (!width.Success) return match.Value;
            // The minimum is the viewBox width times 11 / 11.5, so a width of 920 gives 880px. The
            // designed CSS uses this as the svg min-width, and the figure scrolls horizontally
            // instead of shrinking the diagram below that size.
            var minimum = double.Parse(width.Groups[1].Value, CultureInfo.InvariantCulture) * 11 / 11.5;
            // The format 0.## keeps up to two decimals and drops trailing zeros, so a width of 100
            // gives 95.65px. The invariant culture keeps the decimal point a dot, as CSS requires.
            var style = "--wfdoc-diagram-min-width:" + minimum.ToString("0.##", CultureInfo.InvariantCulture) + "px;";
            // If the svg tag already has a style attribute, the variable is put at the front of
            // it. Otherwise a style attribute is inserted right after the tag name.
            return match.Value.Contains("style=\"", StringComparison.Ordinal)
                ? match.Value.Replace("style=\"", "style=\"" + style, StringComparison.Ordinal)
                : match.Value.Replace("<svg ", "<svg style=\"" + style + "\" ", StringComparison.Ordinal);
        });
        // Each table is matched non-greedily and across lines, so each table's header labels apply
        // only to its own rows.
        html = Regex.Replace(html, "<table[^>]*>.*?</table>", table =>
        {
            // The lookahead makes the pattern match th tags but not thead. Inner tags are stripped
            // from each header, so a header holding markup still yields plain label text, kept in
            // column order.
            var labels = Regex.Matches(table.Value, "<th(?=[ >])[^>]*>(.*?)</th>").Select(header => Regex.Replace(header.Groups[1].Value, "<[^>]+>", "")).ToArray();
            // Only rows written exactly as <tr> are matched, which is how every table here writes
            // them. The header row has no td cells, so it passes through unchanged.
            return Regex.Replace(table.Value, "<tr>.*?</tr>", row =>
            {
                // The column counter restarts for each row.
                var column = 0;
                // Each td gets the label of its own column, so in a Sets, To, How table the third
                // cell of a row gets data-wfdoc-label="How". The label is decoded and then escaped
                // again, so an entity such as &amp; is not escaped twice. Cells beyond the last
                // header get an empty label.
                return Regex.Replace(row.Value, "<td(?=[ >])", cell => cell.Value + " data-wfdoc-label=\""
                    + (column < labels.Length ? E(WebUtility.HtmlDecode(labels[column++])) : "") + "\"");
            }, RegexOptions.Singleline);
        }, RegexOptions.Singleline);
        // svg blocks and whole var spans are matched first and returned unchanged. Any other text
        // run that ends right before a tag has each stretch of 24 or more non-space characters
        // wrapped in a wfdoc-token span, with a wbr after each dot, semicolon, slash, backslash,
        // equals sign, colon, bracket, question mark or comma. So Orders.Customer.Address.Line1,
        // 29 characters long, becomes Orders.<wbr />Customer.<wbr />Address.<wbr />Line1. Text
        // inside tags never matches, because its run cannot end just before a less-than sign.
        return Regex.Replace(html, "(<svg.*?</svg>|<span class=\"var\">.*?</span>)|([^<>]+)(?=<)", match =>
            match.Groups[1].Success ? match.Value : Regex.Replace(match.Value, "\\S{24,}", token =>
                "<span class=\"wfdoc-token\">" + Regex.Replace(token.Value, "([.;/\\\\=:\\[\\]?,])", "$1<wbr />") + "</span>"), RegexOptions.Singleline);
    }

    /// <summary>
    /// A section with a setting id owns its own variables. A response section without one is
    /// credited to the first receiver section in the document, and any other section without one
    /// has no owner.
    /// </summary>
    static WorkflowDocumentSection? GetVariableOwner(WorkflowDocument document, WorkflowDocumentSection section)
        => section.SettingId is null
            ? section.Kind == WorkflowDocumentSectionKind.Response
                ? document.Sections.FirstOrDefault(candidate => candidate.Kind == WorkflowDocumentSectionKind.Receiver)
                : null
            : section;

    static IEnumerable<(string Name, bool Workflow)> SectionVariables(WorkflowDocumentSection section)
    {
        // Mirrors GetVariableOwner: sections that could have no owner yield nothing, so every name
        // SectionVariables produces can be given an owner, unless a response section finds no
        // receiver section.
        if (section.SettingId is null && section.Kind != WorkflowDocumentSectionKind.Response) yield break;
        // Query parameters blocks are excluded, matching the header statistics.
        var blocks = section.Blocks.OfType<WorkflowDocumentStepsBlock>().Where(block => block.Title != "Query parameters");
        foreach (var block in blocks)
        {
            // Nested value steps inside When and For each groups are included.
            foreach (var value in FlattenSteps(block.Steps).OfType<WorkflowDocumentValueStep>())
            {
                if (value.Target.Kind == WorkflowDocumentValueKind.Variable)
                {
                    // The name is the target's plain text. The workflow flag is true only for
                    // steps under a block titled Workflow variables, and that flag ends up in the
                    // button's data-wfdoc-workflow-variable attribute.
                    yield return (value.Target.PlainText, block.Title == "Workflow variables");
                }
            }
        }
    }

    /// <summary>
    /// Depth-first flattening that yields each group before its children, lazily. For example, [A,
    /// G[B, C], D] yields A, G, B, C, D. The group step itself stays in the output, which is why
    /// the header count can weigh it.
    /// </summary>
    static IEnumerable<WorkflowDocumentStep> FlattenSteps(IReadOnlyList<WorkflowDocumentStep> steps)
    {
        foreach (var step in steps)
        {
            yield return step;
            if (step is WorkflowDocumentGroupStep group)
            {
                foreach (var child in FlattenSteps(group.Steps)) yield return child;
            }
        }
    }

    /// <summary>
    /// The plain page uses only the base stylesheet, with no designer classes, no contents list and
    /// no theme class on the html element. Its colours therefore follow the operating system's dark
    /// preference through the base media query.
    /// </summary>
    public static string Render(WorkflowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var html = new StringBuilder();
        html.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n");
        html.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        html.Append("<title>").Append(E(document.Title)).Append("</title>\n<style>\n")
            .Append(Css).Append("</style>\n</head>\n<body class=\"wfdoc-page\">\n");
        // The body omits the contents list and every designer rewrite, so links from the diagram
        // and the connections table rely on the section ids alone.
        html.Append(RenderBody(document));
        html.Append("</body>\n</html>\n");
        return html.ToString();
    }

    /// <summary>The complete stylesheet used by the generated documentation and the Soup compatibility page.</summary>
    public static string StyleSheet => Css;

    /// <summary>
    /// The base body fragment: header, optional project note, flow and sections, in that order,
    /// inside a main element with only the wfdoc class.
    /// </summary>
    public static string RenderBody(WorkflowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var html = new StringBuilder();
        html.Append("<main class=\"wfdoc\">\n");
        html.Append(RenderHeader(document));

        if (document.Overview != null)
        {
            html.Append(RenderNote("Project context", document.Overview));
        }

        html.Append(RenderFlow(document));

        foreach (var section in document.Sections)
        {
            // Section notes are always included here, and the link base defaults to empty.
            html.Append(RenderSection(section, true));
        }

        html.Append("</main>\n");
        return html.ToString();
    }

    /// <summary>
    /// Writes the eyebrow, title, summary and meta paragraph. The options overload of RenderHeader
    /// edits this exact markup by string matching, so the tag text written here must stay as it is.
    /// </summary>
    public static string RenderHeader(WorkflowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var html = new StringBuilder();
        html.Append("<header class=\"wfdoc-head\">\n");
        html.Append("<p class=\"eyebrow\">Workflow documentation</p>\n");
        html.Append("<h1>").Append(E(document.Title)).Append("</h1>\n");
        // The summary paragraph is written even when the summary is empty or null, because E turns
        // null into an empty string.
        html.Append("<p class=\"summary\">").Append(E(document.Summary)).Append("</p>\n");

        var meta = new List<string>();
        // Both dates are optional. Each one present is written as the day, the full English month
        // name and a four-digit year, using the invariant culture so the text does not change with
        // the server's locale.
        if (document.Modified is { } edited)
        {
            meta.Add("Workflow last changed " + edited.ToString("d MMMM yyyy", CultureInfo.InvariantCulture));
        }

        if (document.GeneratedAt is { } created)
        {
            meta.Add("Document generated " + created.ToString("d MMMM yyyy", CultureInfo.InvariantCulture));
        }

        // The generator line is always added, so the meta paragraph is never empty. The parts are
        // joined with a middle dot and escaped as one string.
        meta.Add("Generated from the workflow definition by Integration Soup");
        html.Append("<p class=\"meta\">").Append(E(string.Join(" · ", meta))).Append("</p>\n</header>\n");
        return html.ToString();
    }

    /// <summary>
    /// Writes up to three sections, each only when its list is not empty: the diagram, the
    /// connections and the named condition groups. A document with none of them yields an empty
    /// string. linkBase prefixes both the diagram's links and the connection links.
    /// </summary>
    public static string RenderFlow(WorkflowDocument document, string linkBase = "")
    {
        ArgumentNullException.ThrowIfNull(document);

        var html = new StringBuilder();

        if (document.Diagram.Count > 0)
        {
            html.Append("<section class=\"flow\">\n<h2>How a message flows</h2>\n<figure>\n");
            // The diagram markup comes from the diagram renderer and is appended unescaped. The
            // Mermaid text of the same diagram is escaped into a pre inside a collapsed details
            // element, which the base print CSS hides.
            html.Append(WorkflowDocumentationDiagramRenderer.RenderSvg(document.Diagram, linkBase));
            html.Append("</figure>\n");

            html.Append("<details class=\"quiet\"><summary>Diagram as Mermaid text</summary><pre>");
            html.Append(E(WorkflowDocumentationDiagramRenderer.RenderMermaid(document.Diagram)));
            html.Append("</pre></details>\n</section>\n");
        }

        if (document.Connections.Count > 0)
        {
            html.Append("<section class=\"links\">\n<h2>Connections</h2>\n");
            // Three columns. Their header texts become the narrow-screen cell labels in the
            // designed layout.
            html.Append("<table class=\"map\">\n<thead><tr><th>Step</th><th>Connects to</th><th>Security</th></tr></thead>\n<tbody>\n");
            foreach (var connection in document.Connections)
            {
                // The direction text opens with the word the options overload checks for In or
                // Out. The endpoint goes through Parts, so its variable parts become var spans,
                // and the security text sits in a muted how cell.
                html.Append("<tr><td><span class=\"dir\">").Append(E(connection.Direction)).Append("</span> <a href=\"")
                    .Append(E(linkBase)).Append('#').Append(E(connection.Anchor)).Append("\">")
                    .Append(E(connection.Name)).Append("</a></td><td>").Append(Parts(connection.Endpoint))
                    .Append("</td><td class=\"how\">").Append(E(connection.Security)).Append("</td></tr>\n");
            }

            html.Append("</tbody>\n</table>\n</section>\n");
        }

        if (document.ConditionSets.Count > 0)
        {
            html.Append("<section class=\"links\">\n<h2>Named condition groups</h2>\n");
            // The caption states that a named group is evaluated afresh at each use, which is why
            // drift is reported per group in the table below.
            html.Append("<p class=\"caption\">Each is checked afresh wherever it is used, against the message as it stands at that point.</p>\n");
            html.Append("<table class=\"map\">\n<thead><tr><th>Condition group</th><th>Used by</th></tr></thead>\n<tbody>\n");
            foreach (var set in document.ConditionSets)
            {
                // The name span carries a title with the full name only when the full name differs
                // from the short name.
                html.Append("<tr><td><span").Append(FullNameTitle(set.Name, set.FullName)).Append('>');
                html.Append(E(set.Name)).Append("</span>");
                if (set.ReceiverOnly)
                {
                    html.Append(" <span class=\"src\">receiver only</span>");
                }

                // Users are joined with semicolons into one escaped string.
                html.Append("</td><td>").Append(E(string.Join("; ", set.UsedBy)));
                // A drift flag appends a warning to the Used by cell, styled orange by the drift
                // class.
                if (set.HasDrift)
                {
                    html.Append(" <span class=\"drift\">At least one use runs different criteria.</span>");
                }

                html.Append("</td></tr>\n");
            }

            html.Append("</tbody>\n</table>\n</section>\n");
        }

        return html.ToString();
    }

    /// <summary>
    /// One section per part. The section id is its Anchor, which is the target for the contents
    /// list, the connection links and the header links. Blocks are rendered in their stored order,
    /// and the note comes last.
    /// </summary>
    public static string RenderSection(WorkflowDocumentSection section, bool includeNote, string linkBase = "")
    {
        ArgumentNullException.ThrowIfNull(section);

        var html = new StringBuilder();
        // The lowercased enum name becomes a CSS class, so the Receiver kind gives receiver, which
        // the stylesheets use to colour the number badge and the heading band.
        var kind = section.Kind.ToString().ToLowerInvariant();
        html.Append("<section class=\"part ").Append(kind).Append(section.Disabled ? " disabled" : "")
            .Append("\" id=\"").Append(E(section.Anchor)).Append("\">\n");
        // The heading holds the number badge, the title and a type badge. A disabled section adds
        // a Disabled badge and the disabled class, which strikes through the title in the base
        // CSS.
        html.Append("<h2><span class=\"num\">").Append(E(section.Number)).Append("</span><span class=\"part-title\">")
            .Append(E(section.Title))
            .Append("</span><span class=\"badge\">").Append(E(section.TypeLabel)).Append("</span>");
        if (section.Disabled)
        {
            html.Append("<span class=\"badge off\">Disabled</span>");
        }

        html.Append("</h2>\n");
        // The lead paragraph is always written, even when the lead is empty.
        html.Append("<p class=\"lead\">").Append(E(section.Lead)).Append("</p>\n");

        // The facts list is written only when there is at least one fact. Fact values go through
        // Parts, so variables inside them get var spans.
        if (section.Facts.Count > 0)
        {
            html.Append("<dl class=\"facts\">\n");
            foreach (var fact in section.Facts)
            {
                html.Append("<dt>").Append(E(fact.Label)).Append("</dt><dd>")
                    .Append(Parts(fact.Value)).Append("</dd>\n");
            }

            html.Append("</dl>\n");
        }

        foreach (var block in section.Blocks)
        {
            RenderBlock(html, block, linkBase);
        }

        // includeNote lets a caller leave the note out. Both callers in this class pass true.
        if (includeNote && section.Note != null)
        {
            html.Append(RenderNote("Notes", section.Note));
        }

        html.Append("</section>\n");
        return html.ToString();
    }

    private static string RenderNote(string label, string text)
    {
        // The label is escaped, and the text is split into paragraphs by Paragraphs.
        return "<div class=\"note\"><div class=\"note-label\">" + E(label) + "</div>" + Paragraphs(text) + "</div>\n";
    }

    private static void RenderBlock(StringBuilder html, WorkflowDocumentBlock block, string linkBase)
    {
        // Dispatches on the block's runtime type. A block type with no case here writes nothing.
        switch (block)
        {
            case WorkflowDocumentParagraphBlock paragraph:
                // Paragraph text goes through Parts, while the title is escaped as plain text.
                html.Append("<h3>").Append(E(paragraph.Title)).Append("</h3>\n<p>").Append(Parts(paragraph.Text)).Append("</p>\n");
                break;
            case WorkflowDocumentCodeBlock code:
                // A collapsed code block uses the quiet details style, which the base print CSS
                // hides, so collapsed code does not print.
                if (code.Collapsed)
                {
                    // Long bodies stay available, but the page opens on the structure a reader came for.
                    html.Append("<details class=\"quiet\"><summary>").Append(E(code.Title)).Append("</summary>");
                    // The language string becomes the pre element's class after escaping. The code
                    // passes through Parts, so variable references inside it still become var
                    // spans.
                    html.Append("<pre class=\"").Append(E(code.Language)).Append("\">").Append(Parts(code.Code));
                    html.Append("</pre></details>\n");
                }
                else
                {
                    html.Append("<h3>").Append(E(code.Title)).Append("</h3>\n<pre class=\"")
                        .Append(E(code.Language)).Append("\">").Append(Parts(code.Code)).Append("</pre>\n");
                }
                break;
            case WorkflowDocumentConditionBlock condition:
                // A rule box holds the title, the condition groups and the otherwise line, which
                // is written even when it is empty.
                html.Append("<div class=\"rule\"><h3>").Append(E(condition.Title)).Append("</h3>\n");
                RenderCondition(html, condition.Condition);
                html.Append("<p class=\"otherwise\">").Append(E(condition.Otherwise)).Append("</p></div>\n");
                break;
            case WorkflowDocumentLogicBlock logic:
                html.Append("<h3>").Append(E(logic.Title)).Append("</h3>\n");
                if (logic.Caption != null)
                {
                    html.Append("<p class=\"caption\">").Append(E(logic.Caption)).Append("</p>\n");
                }

                // The logic diagram comes from the diagram renderer with the same link base. In
                // the designed layout, PrepareDesignerMarkup later gives its svg a minimum width.
                html.Append("<figure class=\"logicfig\">\n")
                    .Append(WorkflowDocumentationDiagramRenderer.RenderLogicSvg(logic.Nodes, linkBase)).Append("</figure>\n");
                break;
            case WorkflowDocumentFieldsBlock fields:
                html.Append("<h3>").Append(E(fields.Title)).Append("</h3>\n");
                if (fields.Caption != null)
                {
                    html.Append("<p class=\"caption\">").Append(E(fields.Caption)).Append("</p>\n");
                }

                // The ends class fixes the table layout and narrows the first column. Values are
                // shown escaped in a monospace lit cell rather than through Value.
                html.Append("<table class=\"map ends\">\n<thead><tr><th>Field</th><th>Used for</th><th>Values it looks for</th></tr></thead>\n<tbody>\n");
                foreach (var row in fields.Rows)
                {
                    html.Append("<tr><td>").Append(Value(row.Field)).Append("</td><td>")
                        .Append(E(row.Use)).Append("</td><td class=\"lit\">").Append(E(row.Values)).Append("</td></tr>\n");
                }

                html.Append("</tbody>\n</table>\n");
                break;
            case WorkflowDocumentContentsBlock contents:
                html.Append("<h3>").Append(E(contents.Title)).Append("</h3>\n");
                if (contents.Caption != null)
                {
                    html.Append("<p class=\"caption\">").Append(E(contents.Caption)).Append("</p>\n");
                }

                // The How column exists only if at least one row has notes, so a table without
                // notes has two columns.
                html.Append("<table class=\"map ends\">\n<thead><tr><th>Location</th><th>Comes from</th>")
                    .Append(contents.Rows.Any(row => row.Notes.Count > 0) ? "<th>How</th>" : "")
                    .Append("</tr></thead>\n<tbody>\n");
                foreach (var row in contents.Rows)
                {
                    html.Append("<tr><td><code>").Append(E(row.Location)).Append("</code>");
                    if (row.LocationName != null)
                    {
                        html.Append(" <span class=\"name\">").Append(E(row.LocationName)).Append("</span>");
                    }

                    html.Append("</td><td>");
                    // Each source gets its own div, so several sources stack within one cell.
                    foreach (var source in row.Sources)
                    {
                        html.Append("<div class=\"from\">");
                        if (source.Label != null)
                        {
                            // The source label is written as a var span, so with interactive
                            // variables on it can become a button when its text matches a known
                            // variable name.
                            html.Append("<span class=\"var\">").Append(E(source.Label)).Append("</span> ");
                        }

                        if (source.Otherwise)
                        {
                            html.Append("<span class=\"kw\">otherwise</span> ");
                        }

                        if (source.Value != null)
                        {
                            html.Append(Value(source.Value));
                        }

                        if (source.When != null)
                        {
                            html.Append(" <span class=\"kw\">when</span> ").Append(E(source.When));
                        }

                        if (source.Note != null)
                        {
                            // The note gets a separating space only when a value came before it. A
                            // note that follows only a label or an otherwise keyword relies on the
                            // space those parts already add.
                            html.Append(source.Value == null ? "" : " ").Append("<span class=\"src\">").Append(E(source.Note)).Append("</span>");
                        }

                        html.Append("</div>");
                    }

                    html.Append("</td>");
                    // Uses the same test as the header, so rows without notes still get an empty
                    // cell and the columns stay aligned.
                    if (contents.Rows.Any(candidate => candidate.Notes.Count > 0))
                    {
                        // Notes are joined with semicolons and the first character is upper-cased,
                        // so the notes "trimmed" and "padded" read Trimmed; padded. An empty join
                        // is left empty, which avoids indexing into an empty string.
                        var how = string.Join("; ", row.Notes);
                        html.Append("<td class=\"how\">")
                            .Append(E(how.Length == 0 ? "" : char.ToUpperInvariant(how[0]) + how[1..]))
                            .Append("</td>");
                    }

                    html.Append("</tr>\n");
                }

                html.Append("</tbody>\n</table>\n");
                break;
            case WorkflowDocumentStepsBlock steps:
                // Collapsed steps go inside quiet details, which the base print CSS hides. No id
                // is written on this path even when the block has an Anchor.
                if (steps.Collapsed)
                {
                    html.Append("<details class=\"quiet detail\"><summary>").Append(E(steps.Title)).Append("</summary>\n");
                    if (steps.Caption != null)
                    {
                        html.Append("<p class=\"caption\">").Append(E(steps.Caption)).Append("</p>\n");
                    }

                    RenderSteps(html, steps.Steps);
                    html.Append("</details>\n");
                }
                else
                {
                    html.Append("<h3");
                    // Only an expanded steps block can carry an anchor on its heading.
                    if (steps.Anchor != null)
                    {
                        html.Append(" id=\"").Append(E(steps.Anchor)).Append('"');
                    }

                    html.Append('>').Append(E(steps.Title)).Append("</h3>\n");
                    if (steps.Caption != null)
                    {
                        html.Append("<p class=\"caption\">").Append(E(steps.Caption)).Append("</p>\n");
                    }

                    RenderSteps(html, steps.Steps);
                }
                break;
        }
    }

    /// <summary>
    /// Each group may open with a conjunction line, shows its named set when that set is worth
    /// showing, and then lists its rows.
    /// </summary>
    private static void RenderCondition(StringBuilder html, WorkflowDocumentCondition condition)
    {
        foreach (var group in condition.Groups)
        {
            if (group.Conjunction.Length > 0)
            {
                html.Append("<p class=\"join\">").Append(E(group.Conjunction)).Append("</p>\n");
            }

            // A set that is not worth showing renders no name line, and so no drift warning
            // either, even when it has drift.
            if (group.Set is { } set && set.IsWorthShowing)
            {
                html.Append("<p class=\"setname\"").Append(FullNameTitle(set.Name, set.FullName)).Append('>');
                html.Append(E(set.Name));
                if (set.IsShared)
                {
                    // The use count is written with the invariant culture.
                    html.Append(" <span class=\"src\">shared condition group, used in ").Append(set.UseCount.ToString(CultureInfo.InvariantCulture)).Append(" places</span>");
                }

                html.Append("</p>\n");
                if (set.HasDrift)
                {
                    // The drift warning tells the reader that the rows below are the criteria
                    // actually used at this point.
                    html.Append("<p class=\"drift\">These criteria differ from the shared group's criteria elsewhere. What is listed here is what runs at this point.</p>\n");
                }
            }

            html.Append("<ul class=\"cond\">\n");
            foreach (var row in group.Rows)
            {
                html.Append("<li>").Append(ConditionRow(row)).Append("</li>\n");
            }

            html.Append("</ul>\n");
        }
    }

    /// <summary>
    /// Builds the inline text of one row in the order conjunction, subject, operator, value. For
    /// example, the conjunction and, a path subject, the operator equals and a literal read and
    /// &lt;path&gt; equals Done, with the keyword in bold.
    /// </summary>
    private static string ConditionRow(WorkflowDocumentConditionRow row)
    {
        var html = new StringBuilder();
        if (row.Conjunction.Length > 0)
        {
            html.Append("<span class=\"kw\">").Append(E(row.Conjunction)).Append("</span> ");
        }

        if (row.Subject != null)
        {
            html.Append(Value(row.Subject)).Append(' ');
        }

        html.Append(E(row.Operator));
        // A long list is cut down by ShortenedList, and the full text goes into a tooltip instead.
        // The rendering here assumes that a row flagged this way has a value.
        if (row.HasLongList)
        {
            html.Append(' ').Append(ShortenedList(row.Value!));
        }
        else if (row.Value != null)
        {
            html.Append(' ').Append(Value(row.Value));
        }

        return html.ToString();
    }

    private static string ShortenedList(WorkflowDocumentValue value)
    {
        // A long codelist is cut short, and the full list stays available in the title.
        var shortened = new StringBuilder();
        // Up to 47 characters of part text are kept across all parts. For example, a variable part
        // of 3 characters followed by a literal of 60 keeps 3 + 44 characters, the budget reaches
        // 0, and the loop stops.
        var budget = 47;
        foreach (var part in value.Parts)
        {
            if (budget <= 0)
            {
                break;
            }

            var text = part.Text.Length > budget ? part.Text[..budget] : part.Text;
            budget -= text.Length;
            // Variable parts keep their var span even when cut, so a shortened variable name no
            // longer matches a known name exactly.
            shortened.Append(part.IsVariable ? "<span class=\"var\">" + E(text) + "</span>" : E(text));
        }

        // The ellipsis is always appended, even when all of the text fitted within the budget. The
        // title holds the full plain text.
        return "<span class=\"lit\" title=\"" + E(value.PlainText) + "\">" + shortened + "...</span>";
    }

    private static string FullNameTitle(string name, string fullName)
    {
        // Returns an attribute string with a leading space, ready to sit inside an opening tag. It
        // is empty when the full name is blank or equals the name once both are trimmed.
        return !string.IsNullOrWhiteSpace(fullName) && !string.Equals(fullName.Trim(), name.Trim(), StringComparison.Ordinal)
            ? " title=\"" + E(fullName.Trim()) + "\"" : "";
    }

    private static void RenderSteps(StringBuilder html, IReadOnlyList<WorkflowDocumentStep> steps)
    {
        // index is advanced by hand, because a run of value steps consumes several items at once.
        var index = 0;
        while (index < steps.Count)
        {
            // Consecutive value steps are gathered into one table, so three assignments in a row
            // become a single three-row table.
            if (steps[index] is WorkflowDocumentValueStep)
            {
                // Consecutive assignments read better as one table than as a list of one-liners.
                var rows = new List<WorkflowDocumentValueStep>();
                while (index < steps.Count && steps[index] is WorkflowDocumentValueStep value)
                {
                    rows.Add(value);
                    index++;
                }

                RenderValueTable(html, rows);
                // continue skips the index++ at the bottom, because the inner loop has already
                // stopped on the first step that is not a value step.
                continue;
            }

            switch (steps[index])
            {
                case WorkflowDocumentGroupStep group:
                    // Any group kind other than When gets the each class, which the CSS draws with
                    // an orange border instead of violet.
                    html.Append("<div class=\"group ").Append(group.Kind == WorkflowDocumentGroupKind.When ? "when" : "each")
                        .Append("\" id=\"").Append(E(group.Anchor)).Append("\">\n<div class=\"group-head\">");
                    if (group.Kind == WorkflowDocumentGroupKind.ForEach)
                    {
                        // A For each group without an Over value shows just the keyword.
                        html.Append("<span class=\"kw\">For each</span> ").Append(group.Over == null ? "" : Value(group.Over));
                    }
                    else if (group.Condition == null || group.Condition.IsEmpty)
                    {
                        html.Append("<span class=\"kw\">When</span> (no condition has been set)");
                    }
                    else if (group.Condition.Groups.Count == 1 && group.Condition.Groups[0].Rows.Count == 1
                             && group.Condition.Groups[0].Set is not { IsWorthShowing: true })
                    {
                        // A condition with one group, one row and no set name worth showing is
                        // written inline in the group head. Anything larger is written as the full
                        // grouped list under the When keyword.
                        html.Append("<span class=\"kw\">When</span> ").Append(ConditionRow(group.Condition.Groups[0].Rows[0]));
                    }
                    else
                    {
                        html.Append("<span class=\"kw\">When</span>");
                        RenderCondition(html, group.Condition);
                    }

                    html.Append("</div>\n<div class=\"group-body\">\n");
                    // An empty group body gets a caption, so the block is not shown as a blank
                    // box.
                    if (group.Steps.Count == 0)
                    {
                        html.Append("<p class=\"caption\">Nothing happens inside this block.</p>\n");
                    }
                    else
                    {
                        // Nested steps are rendered recursively, with the same grouping of value
                        // steps into tables.
                        RenderSteps(html, group.Steps);
                    }

                    html.Append("</div>\n</div>\n");
                    break;
                // Comment steps must be matched before the general text-step case, which would
                // otherwise take them.
                case WorkflowDocumentTextStep { Kind: WorkflowDocumentTextStepKind.Comment } comment:
                    html.Append("<p class=\"comment\">").Append(Parts(comment.Text)).Append("</p>\n");
                    break;
                case WorkflowDocumentTextStep step:
                    html.Append("<div class=\"step\"><span class=\"kw\">").Append(E(step.Title)).Append("</span>");
                    if (step.Text.Count > 0)
                    {
                        // AppendLine text is wrapped in a code element that is allowed to wrap.
                        // Other kinds follow the title as ordinary text.
                        html.Append(step.Kind == WorkflowDocumentTextStepKind.AppendLine
                            ? ": <code class=\"line\">" + Parts(step.Text) + "</code>"
                            : ": " + Parts(step.Text));
                    }

                    // Step code is escaped as plain text inside a collapsed details element,
                    // without var spans.
                    if (!string.IsNullOrEmpty(step.Code))
                    {
                        html.Append("<details class=\"quiet\"><summary>Show code</summary><pre class=\"csharp\">")
                            .Append(E(step.Code)).Append("</pre></details>");
                    }

                    html.Append("</div>\n");
                    break;
            }

            // A step type with no case renders nothing, but the index still advances, so the loop
            // always ends.
            index++;
        }
    }

    /// <summary>
    /// A table of assignments, with target and source on each row. The How column appears only when
    /// some row has notes.
    /// </summary>
    private static void RenderValueTable(StringBuilder html, List<WorkflowDocumentValueStep> rows)
    {
        var hasNotes = rows.Any(row => row.Notes.Count > 0);
        html.Append("<table class=\"map\">\n<thead><tr><th>Sets</th><th>To</th>")
            .Append(hasNotes ? "<th>How</th>" : "")
            .Append("</tr></thead>\n<tbody>\n");
        foreach (var row in rows)
        {
            // Both target and source go through Value, so variables, code, paths and literals each
            // get their own styling.
            html.Append("<tr><td>").Append(Value(row.Target)).Append("</td><td>").Append(Value(row.Source)).Append("</td>");
            if (hasNotes)
            {
                // Formatted the same way as the notes in a contents table: joined with semicolons,
                // first letter upper-cased.
                var how = string.Join("; ", row.Notes);
                html.Append("<td class=\"how\">")
                    .Append(E(how.Length == 0 ? "" : char.ToUpperInvariant(how[0]) + how[1..]))
                    .Append("</td>");
            }

            html.Append("</tr>\n");
        }

        html.Append("</tbody>\n</table>\n");
    }

    private static string Value(WorkflowDocumentValue value)
    {
        switch (value.Kind)
        {
            case WorkflowDocumentValueKind.Variable:
                // A variable becomes a single var span of its plain text, which is the form
                // RenderSection(options) can turn into a button.
                return "<span class=\"var\">" + E(value.PlainText) + "</span>";
            case WorkflowDocumentValueKind.Code:
                // Code without text shows a generic C# code label, and code with text is shown
                // inline after a code: label.
                return value.PlainText.Length == 0
                    ? "<span class=\"src\">C# code</span>"
                    : "<span class=\"src\">code:</span> <code class=\"line\">" + E(value.PlainText) + "</code>";
            case WorkflowDocumentValueKind.Path:
                var path = new StringBuilder();
                // An empty path reads (not set). A friendly name and a source label follow the
                // path when they are present.
                path.Append("<code>").Append(E(value.PlainText.Length == 0 ? "(not set)" : value.PlainText)).Append("</code>");
                if (value.FriendlyName != null)
                {
                    path.Append(" <span class=\"name\">").Append(E(value.FriendlyName)).Append("</span>");
                }

                if (value.SourceLabel != null)
                {
                    path.Append(" <span class=\"src\">in the ").Append(E(value.SourceLabel)).Append("</span>");
                }

                return path.ToString();
            default:
                // An empty string shows (empty), text made only of whitespace shows (blank), and
                // anything else renders its parts inside a lit span.
                if (value.PlainText.Length == 0)
                {
                    return "<span class=\"src\">(empty)</span>";
                }

                return value.PlainText.Trim().Length == 0
                    ? "<span class=\"src\">(blank)</span>"
                    : "<span class=\"lit\">" + Parts(value.Parts) + "</span>";
        }
    }

    /// <summary>
    /// Concatenates the parts in order, escaping each one and wrapping variable parts in var spans.
    /// An empty list gives an empty string.
    /// </summary>
    private static string Parts(IReadOnlyList<WorkflowDocumentTextPart> parts)
    {
        var html = new StringBuilder();
        foreach (var part in parts)
        {
            html.Append(part.IsVariable ? "<span class=\"var\">" + E(part.Text) + "</span>" : E(part.Text));
        }

        return html.ToString();
    }

    private static string Paragraphs(string text)
    {
        // Line endings are normalised, the text is split on blank lines with empty pieces dropped,
        // and each piece is trimmed, escaped and given br for its remaining single newlines. So
        // A\nB\n\nC becomes <p>A<br>B</p><p>C</p>.
        return string.Concat(text.Replace("\r\n", "\n", StringComparison.Ordinal).Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Select(paragraph => "<p>" + E(paragraph.Trim()).Replace("\n", "<br>", StringComparison.Ordinal) + "</p>"));
    }

    internal static string E(string? text)
    {
        // Null becomes an empty string. The ampersand is replaced first, so the entities added by
        // the later replacements are not escaped again. Double quotes are escaped as well, so the
        // result can sit inside the double-quoted attributes written throughout this class.
        return (text ?? "")
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
    }
}
