/*
 * Stand-in for dx3d.dll, the maker's own MuPDF build that MuPdfEngine reads the book packs through
 * (not to be had). Built on Linux as a shared object named dx3d.dll over Debian's MuPDF, which does
 * the real rendering. It holds only the entry points that MuPdfEngine declares.
 * The maker's library decrypts the packs with the key arguments of lt_open_document; this stand-in
 * reads plain PDF packs and ignores those arguments.
 */
#include <mupdf/fitz.h>
#include <mupdf/pdf.h>
#include <stdlib.h>

/* lt_pdf_close_document gets no context, so the document handle carries its own */
typedef struct
{
	fz_context *ctx;
	fz_document *doc;
} lt_document;

/* laid out as MuPdfEngine.NativePage */
typedef struct
{
	float ctm[6];
	float left, top, right, bottom;
	int rotate;
} lt_page;

fz_context *lt_create_new_context(void)
{
	return fz_new_context(NULL, NULL, FZ_STORE_DEFAULT);
}

void *lt_free_context(fz_context *ctx)
{
	fz_drop_context(ctx);
	return NULL;
}

lt_document *lt_open_document(fz_context *ctx, const char *path, const char *guid, const char *book_id,
	const char *book_id_offset, const char *pack_no)
{
	pdf_document *pdf = NULL;
	lt_document *d;

	if (!ctx)
		return NULL;
	fz_try(ctx)
		pdf = pdf_open_document(ctx, path);
	fz_catch(ctx)
		return NULL;

	d = malloc(sizeof *d);
	d->ctx = ctx;
	d->doc = &pdf->super;
	return d;
}

void *lt_pdf_close_document(lt_document *d)
{
	if (d)
	{
		fz_drop_document(d->ctx, d->doc);
		free(d);
	}
	return NULL;
}

/* page n counted from 0 */
lt_page *lt_pdf_load_page(lt_document *d, int n)
{
	fz_rect bounds = fz_empty_rect;
	fz_page *page = NULL;
	lt_page *p;

	fz_var(page);
	fz_try(d->ctx)
	{
		page = fz_load_page(d->ctx, d->doc, n);
		bounds = fz_bound_page(d->ctx, page);
	}
	fz_always(d->ctx)
		fz_drop_page(d->ctx, page);
	fz_catch(d->ctx)
		return NULL;

	p = calloc(1, sizeof *p);
	p->ctm[0] = p->ctm[3] = 1;
	p->left = bounds.x0;
	p->top = bounds.y0;
	p->right = bounds.x1;
	p->bottom = bounds.y1;
	return p;
}

void lt_pdf_free_page(lt_document *d, lt_page *p)
{
	free(p);
}

/* RGBA, 4 bytes a pixel, rows packed */
fz_pixmap *lt_new_pixmap(fz_context *ctx, int w, int h)
{
	fz_pixmap *pix = NULL;

	fz_try(ctx)
		pix = fz_new_pixmap(ctx, fz_device_rgb(ctx), w, h, NULL, 1);
	fz_catch(ctx)
		return NULL;
	return pix;
}

void lt_clear_pixmap_with_value(fz_context *ctx, fz_pixmap *pix, int value)
{
	fz_clear_pixmap_with_value(ctx, pix, value);
}

unsigned char *lt_pixmap_samples(fz_pixmap *pix)
{
	return pix ? pix->samples : NULL;
}

void lt_drop_pixmap(fz_context *ctx, fz_pixmap *pix)
{
	fz_drop_pixmap(ctx, pix);
}

/* draws page pagenum, counted from 1 within the pack, scaled to w x h into pix */
fz_pixmap *lt_drawpage(fz_context *ctx, lt_document *d, int pagenum, int w, int h, fz_pixmap *pix)
{
	fz_page *page = NULL;
	fz_device *dev = NULL;
	fz_rect bounds;
	fz_matrix ctm;

	fz_var(page);
	fz_var(dev);
	fz_try(ctx)
	{
		page = fz_load_page(ctx, d->doc, pagenum - 1);
		bounds = fz_bound_page(ctx, page);
		ctm = fz_concat(fz_translate(-bounds.x0, -bounds.y0),
			fz_scale(w / (bounds.x1 - bounds.x0), h / (bounds.y1 - bounds.y0)));
		dev = fz_new_draw_device(ctx, ctm, pix);
		fz_run_page(ctx, page, dev, fz_identity, NULL);
		fz_close_device(ctx, dev);
	}
	fz_always(ctx)
	{
		fz_drop_device(ctx, dev);
		fz_drop_page(ctx, page);
	}
	fz_catch(ctx)
		return NULL;
	return pix;
}
