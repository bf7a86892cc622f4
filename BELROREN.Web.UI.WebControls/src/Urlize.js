// Turns the web addresses in a message's text into links that open in a new window.
function Urlize(html) {
    return html.replace(/(^|[\s>])((https?:\/\/|www\.)[^\s<]+)/gi, function (all, before, url) {
        var href = url.indexOf("www.") === 0 ? "http://" + url : url;
        return before + "<a href=\"" + href + "\" target=\"_blank\">" + url + "</a>";
    });
}
