// The site's own functions that the views call (the layout loads this file after the libraries).
// Dialogs load into the page's #ModalViewer, the Bootstrap modal that the pages hold.

// A dialog's place holder while its content loads.
function SkeletonModalLoading(title) {
    var dialog = $('<div class="modal-dialog"><div class="modal-content"><div class="modal-header"><h5 class="modal-title"></h5></div>' +
        '<div class="modal-body text-center"><div class="spinner-border text-primary" role="status"></div></div></div></div>');
    dialog.find('.modal-title').text(title);
    return dialog.prop('outerHTML');
}

// The dialog shown when the server refuses the user (403).
function Unauthorised() {
    return '<div class="modal-dialog"><div class="modal-content"><div class="modal-header"><h5 class="modal-title">Unauthorised</h5>' +
        '<button type="button" class="btn-close" data-bs-dismiss="modal"></button></div>' +
        '<div class="modal-body">You do not have permission to do this.</div></div></div>';
}

// Loads an action's page into #ModalViewer and shows it; false keeps the link from navigating.
function ShowPage(url, method, data) {
    $('#ModalViewer').html(SkeletonModalLoading('Loading')).modal('show');
    $.ajax({ method: method, url: url, data: data, cache: false })
        .done(function (html) {
            $('#ModalViewer').html(html);
        })
        .fail(function (xhr) {
            if (xhr.status == 403) {
                $('#ModalViewer').html(Unauthorised());
            } else {
                $('#ModalViewer').modal('hide');
                toastr.error("Error, please check the logs.");
            }
        });
    return false;
}

// A WorkSpace's details (id: its DirectoryWorkspaceId).
function ViewWorkSpace(id) {
    return ShowPage('/Workspaces/ViewWorkspaceDetails', 'GET', { id: id });
}

// STOP, START, REBOOT, RESTORE or REBUILD for a WorkSpace (id: its WorkSpaces id). The callers also
// pass its directory and account, which the action does not read.
function WorkSpaceAction(id, samAccount, action) {
    $.post('/Workspaces/ModifyWorkspace', { id: id, samAccount: samAccount, action: action, __RequestVerificationToken: $('input[name="__RequestVerificationToken"]').val() })
        .done(function (data) {
            if (data.success) {
                toastr.success(action + ' requested for ' + id);
            } else {
                toastr.error(data.message);
            }
        })
        .fail(function () {
            toastr.error("Error, please check the logs.");
        });
    return false;
}

// A process's CPU and memory history on a computer; without a date, the last 24 hours.
function ProcessGraph(computerName, processName, date) {
    $.get('/Workspaces/ProcessGraph', { computerName: computerName, processName: processName, date: date }, function (html) {
        $('#ProcessGraphWrapper').html(html);
    });
}

// A computer's processes and the user's startup metrics for a day.
function ProcessInfo(computerName, username, date) {
    $.get('/Workspaces/ProcessInformation', { computerName: computerName, username: username, date: date }, function (html) {
        $('#ProcessInfoWrapper').html(html);
    });
}

// Switches between the startup metrics and their history.
function ToggleStartHistory() {
    $('#startup-history, #startup-graph').toggleClass('d-none');
}

// Copies the text of the element with the id given.
function copyToClipboard(id) {
    navigator.clipboard.writeText($('#' + id).text());
}

// A directory user's WorkSpaces (id: DOMAIN\username).
function ViewUser(id) {
    return ShowPage('/Users/ViewUser', 'GET', { id: id });
}

// The form that creates a WorkSpace for a directory user (id: DOMAIN\username).
function CreateWorkSpace(id) {
    return ShowPage('/Users/CreateWorkspace', 'GET', { id: id });
}

// The form that copies a user's WorkSpace (its bundle, directory and account) to a new user.
function CopyWorkSpace(userToCopy, bundleId, directoryId, account) {
    return ShowPage('/Users/CopyWorkSpace', 'GET', { userToCopy: userToCopy, bundleId: bundleId, directoryId: directoryId, account: account });
}
