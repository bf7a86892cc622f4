// The page-level helpers of the MicroBlogPlus board: the users the server writes out, the HTML5 check and the picture preview.
var GALVEVIK_MicroBlog_Users = {};

function Add_GALVEVIK_MicroBlog_User(id, picture, name, account) {
    GALVEVIK_MicroBlog_Users[id] = { id: id, picture: picture, name: name, account: account };
}

function IsHtml5Supported() {
    return !!(window.File && window.FileReader && window.FileList);
}

// Shows the picture chosen in the file input in the preview image; ids that don't exist are ignored.
function AddListener(inputId, previewId, mode) {
    var input = document.getElementById(inputId), preview = document.getElementById(previewId);
    if (!input || !preview) return;
    input.addEventListener("change", function () {
        if (!input.files || !input.files[0]) return;
        var reader = new FileReader();
        reader.onload = function (e) { preview.src = e.target.result; };
        reader.readAsDataURL(input.files[0]);
    });
}
