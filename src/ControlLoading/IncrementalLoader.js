// Client script of IncrementalLoader: fetches the user control and shows it in place of the loading template.
function LoadContent(url, contentId, loadingId, faultId)
{
    var request = new XMLHttpRequest();
    request.onreadystatechange = function ()
    {
        if (request.readyState != 4)
            return;

        document.getElementById(loadingId).style.display = 'none';
        if (request.status == 200 && request.responseText != '')
            document.getElementById(contentId).innerHTML = request.responseText;
        else
            document.getElementById(faultId).style.display = '';
    };
    request.open('GET', url, true);
    request.send();
}
