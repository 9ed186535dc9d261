// Shared page script: posting to the handlers, showing their error messages, cart count and search.
function errorText(xhr) {
    var m = /<h2 class="exceptionMessage">([\s\S]*?)<\/h2>/i.exec(xhr.responseText || '');
    return m ? $('<div>').html(m[1]).text().trim() : 'خطا در ارتباط با سرور';
}
function post(url, data, done, fail) {
    return $.ajax({ url: url, type: 'POST', data: data, traditional: true, dataType: 'json' })
        .done(done || function () { })
        .fail(function (xhr) { (fail || alert)(errorText(xhr)); });
}
function esc(t) { return $('<span>').text(t == null ? '' : t).html(); }
function money(n) { return Number(n || 0).toLocaleString('en-US'); }
function refreshCart() {
    post('/Home/GetShoppingCart', {}, function (list) {
        $('#cartCount').text(list.length);
        $('#cartList').html(list.map(function (x) {
            return '<div>' + esc(x.NameKala + ' × ' + x.Count) + '</div>';
        }).join(''));
    });
}
$(function () {
    refreshCart();
    $('#exitUser').on('click', function (e) {
        e.preventDefault();
        post('/Home/ExitUser', {}, function () { location.href = '/'; });
    });
    var timer;
    $('#searchBox').on('input', function () {
        var text = $(this).val().trim();
        clearTimeout(timer);
        if (text.length < 2) { $('#searchResult').empty().hide(); return; }
        timer = setTimeout(function () {
            post('/Home/SearchProduct', { search: text }, function (list) {
                var html = '', group = null, seen = {};
                list.forEach(function (x) {
                    if (seen[x.CodeGroup + '_' + x.Code]) return;
                    seen[x.CodeGroup + '_' + x.Code] = 1;
                    if (x.NameGroup !== group) { group = x.NameGroup; html += '<b>' + esc(group) + '</b>'; }
                    html += '<a href="/Home/ShowDetails?id=' + x.Code + '">' + esc(x.Name) + '</a>';
                });
                $('#searchResult').html(html || '<i>محصولی یافت نشد</i>').show();
            });
        }, 300);
    });
});
