// Admin panel scripts: one grid for every LoadGrid* handler, the shared form helpers and each page's script.
function yesNo(v) { return v ? 'بله' : 'خیر'; }
// A form's named fields as an object (checkboxes as true/false).
function form(f) {
    var d = {};
    $(f).find('[name]').each(function () { d[this.name] = this.type == 'checkbox' ? this.checked : $(this).val(); });
    return d;
}
// Puts a handler's answer (PascalCase keys) into the fields named with a small first letter.
function fill(f, o) {
    $.each(o, function (k, v) {
        var e = $(f).find('[name="' + k[0].toLowerCase() + k.slice(1) + '"]');
        if (e.is(':checkbox')) e.prop('checked', !!v); else e.val(v);
    });
}
function clear(f) { $(f)[0].reset(); $(f).find('input[type=hidden]').val(''); }
function readImage(input, done) {
    var file = input.files && input.files[0];
    if (!file) return;
    var r = new FileReader();
    r.onload = function () { done(r.result); };
    r.readAsDataURL(file);
}

var OPS = [['contains', 'شامل'], ['equals', 'برابر'], ['starts-with', 'آغاز با'], ['ends-with', 'پایان با'], ['not-contains', 'شامل نباشد'],
    ['not-equal', 'نابرابر'], ['greater', 'بزرگ‌تر'], ['greater-equal', 'بزرگ‌تر یا برابر'], ['less', 'کوچک‌تر'], ['less-equal', 'کوچک‌تر یا برابر']];
// grid(box, url, cols, opt): cols [[sql column, title, json key, format]]; opt.params(): more data to post,
// opt.buttons: [[title, function(row)]], opt.lazy: load only when asked. Sends filter (field^v1|v2^op joined by ~),
// sort (columns joined by ;, click a header; shift-click adds one) and pageNo; reads totalrowcount of the rows.
function grid(box, url, cols, opt) {
    opt = opt || {};
    var g = { page: 1, sort: cols[0][0], rows: [] }, $b = $(box).addClass('gridbox'), btn = opt.buttons ? '<th></th>' : '';
    var ops = '<select>' + OPS.map(function (o) { return '<option value="' + o[0] + '">' + o[1] + '</option>'; }).join('') + '</select>';
    $b.html('<table class="grid"><thead><tr>' + cols.map(function (c) { return '<th data-f="' + c[0] + '">' + c[1] + '</th>'; }).join('') + btn +
        '</tr><tr class="filter">' + cols.map(function () { return '<td>' + ops + '<input placeholder="فیلتر"></td>'; }).join('') + (btn && '<td></td>') +
        '</tr></thead><tbody></tbody></table><div class="pager"><button class="prev">قبلی</button> <span></span> <button class="next">بعدی</button></div>');
    function filter() {
        return cols.map(function (c, i) {
            var td = $b.find('tr.filter td').eq(i), v = td.find('input').val().trim();
            return v ? c[0] + '^' + v + '^' + td.find('select').val() : '';
        }).filter(Boolean).join('~');
    }
    g.load = function (page) {
        if (page) g.page = page;
        post(url, $.extend({ filter: filter(), sort: g.sort, pageNo: g.page }, opt.params && opt.params()), function (rows) {
            g.rows = rows;
            // rows of a model without TotalRowCount carry no count: then a full page means there may be another.
            var total = rows.length ? rows[0].totalrowcount : 0, known = total != null;
            var pages = known ? Math.max(1, Math.ceil(total / 100)) : g.page + (rows.length == 100 ? 1 : 0);
            $b.find('tbody').html(rows.map(function (r, i) {
                return '<tr>' + cols.map(function (c) { var v = r[c[2] || c[0].toLowerCase()]; return '<td>' + esc(c[3] ? c[3](v) : v) + '</td>'; }).join('') +
                    (btn && '<td>' + opt.buttons.map(function (b, j) { return '<button data-r="' + i + '" data-b="' + j + '">' + b[0] + '</button>'; }).join(' ') + '</td>') + '</tr>';
            }).join('') || '<tr><td colspan="99">ردیفی نیست</td></tr>');
            $b.find('.pager span').text('صفحه ' + g.page + (known ? ' از ' + pages + ' (' + total + ' ردیف)' : ''));
            $b.find('.prev').prop('disabled', g.page <= 1);
            $b.find('.next').prop('disabled', g.page >= pages);
            $b.find('th').removeClass('up down');
            g.sort.split(';').forEach(function (s) { $b.find('th[data-f="' + s.split(' ')[0] + '"]').addClass(/ desc$/.test(s) ? 'down' : 'up'); });
        });
    };
    $b.on('click', 'th[data-f]', function (e) {
        var f = $(this).attr('data-f'), parts = g.sort.split(';'), i = parts.map(function (s) { return s.split(' ')[0]; }).indexOf(f);
        var next = i >= 0 && !/ desc$/.test(parts[i]) ? f + ' desc' : f;
        if (e.shiftKey) { if (i >= 0) parts[i] = next; else parts.push(next); g.sort = parts.join(';'); } else g.sort = next;
        g.load(1);
    });
    $b.on('change', 'tr.filter input, tr.filter select', function () { g.load(1); });
    $b.on('click', '.prev', function () { g.load(g.page - 1); });
    $b.on('click', '.next', function () { g.load(g.page + 1); });
    $b.on('click', 'tbody button', function () { opt.buttons[$(this).data('b')][1](g.rows[$(this).data('r')]); });
    if (!opt.lazy) g.load(1);
    return g;
}

// Shared: sign-out, picture fields (input.pic fills img.pic of its form as a data URL), saving plain forms.
$(document).on('click', '#exitAdmin', function (e) {
    e.preventDefault();
    post('/Admin/ExitLoginAdmin', {}, function () { location.href = '/Admin/Login'; });
});
$(document).on('change', 'input.pic', function () {
    var img = $(this).closest('form').find('img.pic');
    readImage(this, function (d) { img.attr('src', d); });
});
$(document).on('click', '.nopic', function () { $(this).closest('form').find('img.pic').attr('src', ''); });
function saveForm(f, url, more) {
    $(f).on('submit', function (e) {
        e.preventDefault();
        post(url, $.extend(form(this), more && more(this)), function () { alert('ذخیره شد'); });
    });
}

function loginPage() {
    $('#loginForm').on('submit', function (e) {
        e.preventDefault();
        post('/Admin/LoginAdmin', form(this), function () { location.href = '/Admin/Index'; }, function (m) { $('#loginError').text(m); });
    });
}

function settingPage() {
    saveForm('#settingForm', '/Admin/SaveSetting', function (f) { return { logo: $(f).find('img.pic').attr('src') || '' }; });
}

// Texts; a picture goes to SavePicture, and its address under App_Attachments is shown for use in the site.
function textPage(url) {
    saveForm('#textForm', url);
    $('#textForm').on('change', 'input.upload', function () {
        var out = $('#textForm .uploaded');
        readImage(this, function (d) { post('/Admin/SavePicture', { base64: d }, function (name) { out.val('/App_Attachments/' + name); }); });
    });
}

function faqPage() {
    var g = grid('#faqGrid', '/Admin/LoadGridFaqList', [['Code', 'کد'], ['Question', 'پرسش'], ['Answer', 'پاسخ']], {
        buttons: [['ویرایش', function (r) { post('/Admin/SetDataFaqDefine', { code: r.code }, function (d) { fill('#faqForm', d); }); }],
            ['حذف', function (r) { if (confirm('این پرسش حذف شود؟')) post('/Admin/DeleteFaqList', { code: r.code }, function () { g.load(); }); }]]
    });
    $('#faqForm').on('submit', function (e) {
        e.preventDefault();
        var d = form(this), f = this;
        post(d.code ? '/Admin/EditFaqDefine' : '/Admin/SaveFaqDefine', d, function () { clear(f); g.load(); });
    });
    $('#faqNew').on('click', function () { clear('#faqForm'); });
}

function contactPage() {
    grid('#contactGrid', '/Admin/LoadGridListContactUs', [['Code', 'کد'], ['Name', 'نام'], ['Tell', 'تلفن'], ['Email', 'ایمیل'], ['Subject', 'موضوع'], ['RegDate', 'تاریخ', 'regdatepersian']], {
        buttons: [['نمایش', function (r) {
            post('/Admin/SetDataShowContactUs', { code: r.code }, function (d) {
                $('#message').html('<h3>' + esc(d.Subject) + '</h3><p>' + esc(d.Name) + ' | ' + esc(d.Tell) + ' | ' + esc(d.Email) + ' | ' + esc(r.regdatepersian) +
                    '</p><p>' + esc(d.Description) + '</p>').show();
            });
        }]]
    });
}

// Categories: the tree, its form (ProductCategoryDefine, loaded into #catPanel) and the two product grids.
function categoryPage() {
    var sel = null;
    function ul(nodes) {
        return '<ul>' + nodes.map(function (n) {
            return '<li><a href="#" data-id="' + n.id + '" data-level="' + (n.depth - 1) + '">' + esc(n.text) + '</a>' + (n.children && n.children.length ? ul(n.children) : '') + '</li>';
        }).join('') + '</ul>';
    }
    function loadTree() {
        post('/Admin/GetTreeProduct', {}, function (tree) {
            $('#tree').html(ul(tree));
            if (sel) $('#tree a[data-id="' + sel.id + '"]').addClass('on');
        });
    }
    function panel(q) { $('#catPanel').load('/Admin/ProductCategoryDefine?' + $.param(q)); }
    window.categorySaved = function () { $('#catPanel').empty(); loadTree(); };
    $('#tree').on('click', 'a', function (e) {
        e.preventDefault();
        $('#tree a').removeClass('on');
        sel = { id: +$(this).attr('data-id'), level: +$(this).attr('data-level'), name: $(this).text() };
        $(this).addClass('on');
        $('#catPanel').empty();
        $('#catName').text(sel.name);
        $('#catTools').show();
        $('#catAdd').toggle(sel.level < 3);
        $('#catEdit, #catDelete').toggle(sel.id != -1);
        $('#catKala').toggle(sel.level == 3);
        if (sel.level == 3) { kOut.load(1); kIn.load(1); }
    });
    $('#catAdd').on('click', function () { panel({ depth: sel.level + 1, parent: sel.id }); });
    $('#catEdit').on('click', function () { panel({ depth: sel.level, code: sel.id, name: sel.name }); });
    $('#catDelete').on('click', function () {
        if (confirm('گروه «' + sel.name + '» حذف شود؟')) post('/Admin/DeleteCategory', { code: sel.id }, function () { sel = null; $('#catTools').hide(); loadTree(); });
    });
    var cols = [['CodePart', 'کد'], ['NameKala', 'نام کالا'], ['KalaPrice', 'قیمت', 0, money], ['KalaNewPrice', 'قیمت با تخفیف', 0, money], ['Mojodi', 'موجودی']];
    function link(url, code) { post(url, { codeCategory: sel.id, codeKala: code }, function () { kOut.load(); kIn.load(); }); }
    var kOut = grid('#kalaOut', '/Admin/LoadGridUnSelectedKalaCategory', cols, { lazy: 1, buttons: [['افزودن', function (r) { link('/Admin/AddProductCategory', r.codepart); }]] });
    var kIn = grid('#kalaIn', '/Admin/LoadGridSelectedKalaCategory', cols, {
        lazy: 1, params: function () { return { codeCategory: sel && sel.id }; },
        buttons: [['برداشتن', function (r) { link('/Admin/RemoveProductCategory', r.codepart); }]]
    });
    $('#kalaAddAll').on('click', function () { link('/Admin/AddProductCategory', -1); });
    $('#kalaRemoveAll').on('click', function () { if (confirm('همه کالاهای این گروه برداشته شوند؟')) link('/Admin/RemoveProductCategory', -1); });
    loadTree();
}
$(document).on('submit', '#catDefine', function (e) {
    e.preventDefault();
    var f = $(this), code = f.attr('data-code'), d = { name: f.find('[name=name]').val(), picture: f.find('img.pic').attr('src') || '' };
    if (code) d.code = code; else d.parentCode = f.attr('data-parent') || -1;
    post(code ? '/Admin/EditCategory' : '/Admin/SaveCategory', d, function () { if (window.categorySaved) categorySaved(); else alert('ذخیره شد'); });
});

// Showcases: the grid, the form (add / edit) and the products of the open showcase.
function vitrinePage() {
    var cur = 0;
    var g = grid('#vitrineGrid', '/Admin/LoadGridVitrineList', [['Code', 'کد'], ['Name', 'نام'], ['Template', 'قالب'], ['OrderView', 'ترتیب'], ['Url', 'پیوند'], ['IsActive', 'فعال', 0, yesNo]], {
        buttons: [['ویرایش و کالاها', function (r) { open(r.code); }],
            ['حذف', function (r) { if (confirm('ویترین «' + r.name + '» حذف شود؟')) post('/Admin/DeleteVitrineList', { code: r.code }, function () { if (cur == r.code) open(0); g.load(); }); }]]
    });
    function open(code) {
        cur = code;
        clear('#vitrineForm');
        $('#vitrineKala').toggle(!!code);
        if (code) post('/Admin/SetDataVitrineList', { code: code }, function (d) {
            fill('#vitrineForm', d.AdminVitrin);
            $('#vitrineName').text(d.AdminVitrin.Name + ' (' + d.AdminVitrinDetailsList.length + ' کالا)');
            kOut.load(1); kIn.load(1);
        });
    }
    $('#vitrineNew').on('click', function () { open(0); });
    $('#vitrineForm').on('submit', function (e) {
        e.preventDefault();
        var d = form(this);
        post(d.code ? '/Admin/EditVitrineList' : '/Admin/AddVitrineList', d, function (r) { g.load(); open(d.code || r); });
    });
    var cols = [['Code', 'کد'], ['Name', 'نام کالا'], ['ShenasehKala', 'شناسه'], ['CodePartProperty', 'کد ویژگی'], ['KalaPrice', 'قیمت', 0, money], ['KalaNewPrice', 'قیمت با تخفیف', 0, money], ['Mojodi', 'موجودی']];
    function detail(url, r) {
        post(url, { codeVitrine: cur, codeKala: r ? r.code : -1, codePartProperty: r && r.codepartproperty || '' }, function () { open(cur); });
    }
    var params = function () { return { code: cur }; };
    var kOut = grid('#vkOut', '/Admin/LoadGridUnSelectedKalaVitrine', cols, { lazy: 1, params: params, buttons: [['افزودن', function (r) { detail('/Admin/AddVitrineDetails', r); }]] });
    var kIn = grid('#vkIn', '/Admin/LoadGridSelectedKalaVitrine', cols, { lazy: 1, params: params, buttons: [['برداشتن', function (r) { detail('/Admin/RemoveVitrineDetails', r); }]] });
    $('#vkAddAll').on('click', function () { detail('/Admin/AddVitrineDetails'); });
    $('#vkRemoveAll').on('click', function () { if (confirm('همه کالاهای این ویترین برداشته شوند؟')) detail('/Admin/RemoveVitrineDetails'); });
    var q = /[?&]code=(\d+)/.exec(location.search);
    if (q) open(+q[1]);
}

// Home layout: slides and sections (banners and showcases) as list items; BannerDefine, ShowAllVitrine and
// ReorderVitrine open in #panel; SaveVitrine gets the lists in their order.
function layoutPage() {
    var target = '#sections';
    function item(d) {
        var li = $('<li>').attr(d.code ? { 'data-code': d.code } : { 'data-img': d.img, 'data-url': d.url, 'data-alt': d.alt });
        li.html(d.code ? '<b>ویترین: ' + esc(d.name) + '</b> <small>' + esc(d.template) + '</small>'
            : '<img src="' + esc(d.img) + '" /> ' + esc(d.alt) + ' <small>' + esc(d.url) + '</small>');
        return li.append(' <button class="del">حذف</button>');
    }
    function panel(url, to) { target = to || target; $('#panel').load(url); }
    $('#layout').on('click', '.del', function () { $(this).closest('li').remove(); });
    $('#layout').on('click', '.addBanner', function () { panel('/Admin/BannerDefine', $(this).data('to')); });
    $('#layout').on('click', '.reorder', function () { panel('/Admin/ReorderVitrine', $(this).data('to')); });
    $('#addVitrine').on('click', function () { panel('/Admin/ShowAllVitrine', '#sections'); });
    $('#panel').on('submit', '#bannerForm', function (e) {
        e.preventDefault();
        var d = form(this);
        d.img = $(this).find('img.pic').attr('src');
        if (!d.img) return alert('تصویر را انتخاب کنید');
        $(target).append(item(d));
        $('#panel').empty();
    });
    $('#panel').on('click', '.pick[data-code]', function () {
        var b = $(this);
        if ($('#sections li[data-code="' + b.attr('data-code') + '"]').length) return alert('این ویترین در صفحه هست');
        $('#sections').append(item({ code: b.attr('data-code'), name: b.attr('data-name'), template: b.attr('data-template') }));
    });
    window.fillReorder = function () {
        $('#reorderList').html($(target).children().map(function (i) {
            return '<li>' + esc($(this).attr('data-alt') || $(this).find('b').text()) + ' <button data-i="' + i + '" data-m="-1">▲</button><button data-i="' + i + '" data-m="1">▼</button></li>';
        }).get().join(''));
    };
    $('#panel').on('click', '#reorderList button', function () {
        var items = $(target).children(), i = +$(this).attr('data-i'), j = i + +$(this).attr('data-m');
        if (j < 0 || j >= items.length) return;
        if (j < i) items.eq(i).insertBefore(items.eq(j)); else items.eq(i).insertAfter(items.eq(j));
        fillReorder();
    });
    $('#panel').on('click', '.closePanel', function () { $('#panel').empty(); });
    $('#saveLayout').on('click', function () {
        var d = {};
        $('#slides li').each(function (i) {
            d['slideShow[' + i + '].BannerImageString'] = $(this).attr('data-img');
            d['slideShow[' + i + '].Url'] = $(this).attr('data-url');
            d['slideShow[' + i + '].Alt'] = $(this).attr('data-alt');
        });
        $('#sections li').each(function (i) {
            var p = 'vitrineList[' + i + '].', code = $(this).attr('data-code');
            d[p + 'BannerImageString'] = code || $(this).attr('data-img');
            if (!code) { d[p + 'Url'] = $(this).attr('data-url'); d[p + 'Alt'] = $(this).attr('data-alt'); }
        });
        post('/Admin/SaveVitrine', d, function () { alert('چیدمان ذخیره شد'); });
    });
}
