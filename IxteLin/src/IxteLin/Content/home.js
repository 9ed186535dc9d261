// Storefront scripts (Views/Home): forms, cart, product choices, category list, order.
function note(el, text, ok) { $(el).text(String(text).replace(/<br\s*\/?>/gi, '\n')).toggleClass('error', !ok).toggleClass('ok', !!ok); }
function price(o, n) {
    return (n > 0 && n < o ? '<s class="old-price">' + money(o) + '</s> ' : '') + '<b class="price">' + money(n > 0 ? n : o) + '</b> تومان';
}
// A form with data-url posts its fields to that handler; then data-msg, data-next (form to show), data-go (page), data-reset.
$(document).on('submit', 'form[data-url]', function (e) {
    e.preventDefault();
    var f = $(this), m = f.find('.msg');
    post(f.data('url'), f.serialize(), function () {
        if (f.data('msg')) note(m, f.data('msg'), true);
        if (f.data('next')) { f.find('button').prop('disabled', true); $(f.data('next')).show().find('input').first().focus(); }
        if (f.data('go')) location.href = f.data('go');
        if (f.is('[data-reset]')) f[0].reset();
    }, function (t) { note(m, t); });
});
$(document).on('click', '.add', function () {
    var b = $(this), n = b.closest('.buy').find('.count').val() || 1;
    post('/Home/AddShoppingCart', { id: b.attr('data-id'), count: n, codePartProperty: b.attr('data-part') || '' }, function (r) {
        if (!r) return alert('این کالا موجود نیست');
        refreshCart();
        b.addClass('done').text('✓ در سبد خرید');
    });
});
// Product: property choices, pictures, like.
$(document).on('change', '.prop input', function () {
    var box = $(this).closest('.buy');
    var sel = box.find('.prop input:checked').map(function () { return $(this).closest('.prop').attr('data-no') + ':' + this.value; }).get().join('|');
    post('/Home/SetPriceProduct', { propertyKala: sel, codeKala: box.attr('data-id') }, function (r) {
        var p = r.split('|'), ok = p[0] && +p[3] > 0;
        box.find('.shenaseh').text(p[0]);
        box.find('.pprice').html(p[0] ? '<b class="price">' + p[1] + '</b> تومان' : '<i class="error">این ترکیب موجود نیست</i>');
        box.find('.stock').text(p[3] || 0);
        box.find('.add, #like').attr('data-part', p[2]);
        box.find('.add').prop('disabled', !ok).removeClass('done').text(ok ? 'افزودن به سبد خرید' : 'ناموجود');
    });
});
$(document).on('click', '.thumbs img', function () { $('#mainPic').attr('src', this.src); });
$(document).on('click', '#like, .unlike', function () {
    var b = $(this), on = b.is('#like') && b.attr('data-like') != '1';
    post('/Home/LikeProduct', { isLike: on, codeKala: b.attr('data-id'), codePart: b.attr('data-part') || '' }, function () {
        if (b.is('.unlike')) return b.closest('.card').remove();
        b.attr('data-like', on ? 1 : 0).text(on ? '♥ در علاقه‌مندی‌ها' : '♡ افزودن به علاقه‌مندی‌ها');
    });
});
// Category page: filters and pages of PagingProductList.
var page = 1;
function card(x) {
    var q = '?id=' + x.Code + '&part=' + x.CodePartProperty;
    return '<div class="card buy"><a href="/Home/ShowDetails' + q + '"><img src="' + x.PicThumbString + '"><div>' + esc(x.Name) + '</div></a><small>'
        + esc(x.Property.map(function (p) { return p.PropertyName + ': ' + p.PropertyValue; }).join('، ')) + '</small><div>' + price(x.KalaPrice, x.KalaNewPrice) + '</div>'
        + (x.Mojodi > 0 ? '<button class="add" data-id="' + x.Code + '" data-part="' + x.CodePartProperty + '">افزودن به سبد خرید</button>' : '<i>ناموجود</i>')
        + ' <a href="#" class="quick" data-url="/Home/QuickReview' + q + '">نگاه سریع</a></div>';
}
function loadList(p) {
    var box = $('#plist'), groups = {};
    if (!box.length) return;
    box.find('.filters input[data-no]:checked').each(function () { var n = $(this).attr('data-no'); (groups[n] = groups[n] || []).push(this.value); });
    post('/Home/PagingProductList', {
        codeGroup: box.attr('data-group'), pageNo: p, filter: $.map(groups, function (v) { return v.join('|'); }).join('^'),
        minPrice: $('#minPrice').val() || 0, maxPrice: $('#maxPrice').val() || 999999999999, isExist: $('#isExist').prop('checked')
    }, function (list) {
        var pages = list.length ? Math.ceil(list[0].TotalRowCount / list[0].PageRecordCount) : 1;
        page = p;
        $('#products').html(list.map(card).join('') || '<p>کالایی یافت نشد.</p>');
        $('#pageNo').text('صفحه ' + p + ' از ' + pages);
        $('#prev').prop('disabled', p <= 1);
        $('#next').prop('disabled', p >= pages);
    });
}
$(document).on('click', '.quick', function (e) {
    e.preventDefault();
    $('#quick').load($(this).attr('data-url'), function () { $('#quick').show(); });
});
$(document).on('click', '#quick .close', function () { $('#quick').hide(); });
// Cart: counts, totals, delete, continue.
function recalc() {
    var t = 0, o = 0;
    $('#cart tr[data-id]').each(function () {
        var r = $(this), n = +r.find('.count').val() || 0;
        t += n * r.attr('data-price'); o += n * r.attr('data-old');
        r.find('.sum').text(money(n * r.attr('data-price')));
    });
    $('#total').text(money(t)); $('#profit').text(money(o - t));
}
$(document).on('input', '#cart .count', recalc);
$(document).on('click', '#cart .del', function () {
    var r = $(this).closest('tr');
    post('/Home/DeleteShoppingCart', { id: r.attr('data-id'), codePartProperty: r.attr('data-part') }, function () {
        r.remove(); recalc(); refreshCart();
        if (!$('#cart tr[data-id]').length) location.reload();
    });
});
$(document).on('click', '#continue', function () {
    var d = {};
    $('#cart tr[data-id]').each(function (i) {
        d['model[' + i + '].Id'] = $(this).attr('data-id');
        d['model[' + i + '].Count'] = $(this).find('.count').val();
        d['model[' + i + '].CodePartProperty'] = $(this).attr('data-part');
    });
    post('/Home/CheckCompletePersonelInfo', d, function (r) {
        location.href = r == '1' ? '/Home/Order' : r == '0' ? '/Home/PersonalInfo?back=/Home/Order' : '/Home/Login?back=/Home/ShowShoppingCart';
    });
});
// Personal details, order.
$(document).on('change', '#province', function () {
    post('/Home/GetCity', { provinceCode: this.value }, function (list) {
        $('#city').html(list.map(function (c) { return '<option value="' + esc(c.Value) + '">' + esc(c.Text) + '</option>'; }).join(''));
    });
});
$(document).on('click', '#saveFactor', function () {
    var b = $(this).prop('disabled', true);
    post('/Home/SaveFactor', {}, function (code) {
        note('#orderMsg', 'سفارش شما با کد ' + code + ' ثبت شد. از خرید شما سپاسگزاریم.', true);
        $('.order-form').remove(); refreshCart();
    }, function (t) { b.prop('disabled', false); note('#orderMsg', t); });
});
$(function () {
    var s = $('.slides a'), i = 0;
    if (s.length > 1) setInterval(function () { s.eq(i).hide(); i = (i + 1) % s.length; s.eq(i).show(); }, 4000);
    s.slice(1).hide();
    recalc();
    loadList(1);
    $('#plist .filters').on('change', 'input', function () { loadList(1); });
    $('#prev').click(function () { loadList(page - 1); });
    $('#next').click(function () { loadList(page + 1); });
});
